using System;
using System.Collections.Generic;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Reads the dewarp tables a camera holds: the averaged view positions of the calibration
    /// strip's fid columns (X) and fid rows (Y), as <see cref="SendDewarpAveragesDataCommand"/>
    /// writes them. Reply data: count u16, count x f32 (X), count u16, count x f32 (Y), little-endian.
    /// </summary>
    public class ReportCameraDewarpAveragesDataCommand : AbstractDataCommandProvider<KeyValuePair<double[], double[]>>
    {
        /// <summary>The callback gets both tables, or nulls when the read failed.</summary>
        public ReportCameraDewarpAveragesDataCommand(Action<CommandResults, double[], double[], Action<CommandResults>> callback)
            : base(HardwareCommands.CameraReportDewarpAverages,
                   callback == null ? null : (result, tables, resultsCallback) => callback(result, tables.Key, tables.Value, resultsCallback))
        {
        }

        //---------------------------------------------------------------------------------------------
        protected override KeyValuePair<double[], double[]> ParseData(byte[] responsePayload, int offset)
        {
            int index = offset;
            double[] x = ReadTable(responsePayload, ref index);
            double[] y = ReadTable(responsePayload, ref index);
            return new KeyValuePair<double[], double[]>(x, y);
        }

        //---------------------------------------------------------------------------------------------
        private static double[] ReadTable(byte[] data, ref int index)
        {
            if (index + 2 > data.Length)
            {
                throw new ArgumentException("dewarp table count missing");
            }

            int count = data[index] | (data[index + 1] << 8);
            index += 2;
            if (index + count * 4 > data.Length)
            {
                throw new ArgumentException("dewarp table too short");
            }

            var values = new double[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = BitConverter.ToSingle(data, index);
                index += 4;
            }

            return values;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Completes the command with tables already decoded, as a simulated board answers.</summary>
        public bool ProcessResponse(double[] dataX, double[] dataY, bool isSuccess)
        {
            return ProcessResponse(new KeyValuePair<double[], double[]>(dataX, dataY), isSuccess);
        }
    }
}

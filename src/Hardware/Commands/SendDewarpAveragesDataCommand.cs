using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Writes a camera's dewarp tables: the view positions of the calibration strip's fid columns
    /// and fid rows, one fid spacing apart in dewarped space. Payload: count u16, count x f32
    /// (columns), count u16, count x f32 (rows), little-endian. Writing to flash takes longer than
    /// a plain setting.
    /// </summary>
    public class SendDewarpAveragesDataCommand : AbstractCommandProvider
    {
        public SendDewarpAveragesDataCommand(IEnumerable<double> dewarpColumns, IEnumerable<double> dewarpRows, Action<CommandResults> callback = null)
            : base(HardwareCommands.CameraDewarpAverages, callback, timeoutMillisecs: 8000)
        {
            var columns = dewarpColumns.ToArray();
            var rows = dewarpRows.ToArray();
            var payload = new List<byte>();
            AddTable(payload, columns);
            AddTable(payload, rows);
            mPayload = payload.ToArray();
        }

        private static void AddTable(List<byte> payload, double[] values)
        {
            payload.Add((byte)(values.Length & 0xFF));
            payload.Add((byte)((values.Length >> 8) & 0xFF));
            foreach (var value in values)
            {
                payload.AddRange(BitConverter.GetBytes((float)value));
            }
        }
    }
}

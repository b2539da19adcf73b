/*
 * Decodes lock board health messages into running statistics. HardwareMessageHandler accepts only
 * GetLockBoardHealthStatus payloads. ExtractFromHealthPayload reads each payload as 3-byte
 * records: a code byte followed by a little-endian 16-bit value. Each known code is scaled to
 * volts, amps, g or degrees and folded into a MaxMinDouble that tracks the last, max and min
 * values and a count. Every eighth record processed, across messages, writes a table of all
 * readings to the log.
 */
namespace ToolControlDevice.Hardware.LockBoard
{
    using System;
    using System.Text;

    using Common;
    using ToolControlHardware.Communication.Commands;

    public class LockBoardHealthInfo : ToolControlDevice.Hardware.Commands.IHardwareMessageHandler
    {
        /// <summary>
        /// Built from the first sample, so Min and Max are set from the start and Count begins at
        /// 1. Later samples go through UpdateForNew.
        /// </summary>
        public class MaxMinDouble
        {
            public double Last;
            public double Max;
            public double Min;
            public int Count;

            public MaxMinDouble(double initialValue)
            {
                this.Last = initialValue;
                this.Max = initialValue;
                this.Min = initialValue;
                this.Count = 1;
            }

            public void UpdateForNew(double value)
            {
                this.Last = value;
                this.Count++;

                if (value > this.Max)
                {
                    this.Max = value;
                }

                if (value < this.Min)
                {
                    this.Min = value;
                }
            }
        }

        /// <summary>
        /// Equals 3.3 / 1024, about 0.0032227 volts per count.
        /// </summary>
        private readonly double LOCK_BOARD_ADC_COUNTS_TO_VOLTS = 3.3 / Math.Pow(2, 10);
        private readonly double LOCK_BOARD_ACCEL_REF_VOLTAGE = 1.65;
        private readonly double LOCK_BOARD_ACCEL_REF_DIVIDER = 0.196;

        public MaxMinDouble Voltage_Ethernet_2_1;
        public MaxMinDouble Voltage_3_3;
        public MaxMinDouble Voltage_Camera_5;
        public MaxMinDouble Voltage_Lock_5_7;
        public MaxMinDouble PeakAmpsLockCurrent;
        public MaxMinDouble AccelerometerX_G;
        public MaxMinDouble AccelerometerY_G;
        public MaxMinDouble TemperatureDegC;

        private const int UPDATES_TO_LOG_WRITE_COUNT = 8;
        private int mUpdateCount;

        /// <summary>
        /// Returns false for any other command so the caller knows it was not handled here.
        /// </summary>
        public bool HardwareMessageHandler(HardwareCommands command, byte[] payload)
        {
            if (command == HardwareCommands.GetLockBoardHealthStatus)
            {
                this.ExtractFromHealthPayload(payload);
            }
            else
            {
                return false;
            }

            return true;
        }


        public void ExtractFromHealthPayload(byte[] payload)
        {
            int index = 0;

            // The payload must hold a whole number of 3-byte records. A trailing partial record
            // reads past the end of the array and throws IndexOutOfRangeException.
            while (index < payload.Length)
            {
                LockBoardHealthCodes code = (LockBoardHealthCodes)payload[index++];
                // The low byte comes first. For example, bytes 0x34 then 0x12 give 0x1234, which
                // is 4660.
                ushort rawValue = (ushort)(payload[index++] | (payload[index++] << 8));

                switch (code)
                {
                    case LockBoardHealthCodes.EthernetMonitor:
                        // Example: a raw value of 700 gives 700 * 3 * 0.0032227 ≈ 6.77.
                        this.UpdateMaxMinDouble(ref this.Voltage_Ethernet_2_1, (rawValue * 3) * this.LOCK_BOARD_ADC_COUNTS_TO_VOLTS);
                        break;

                    case LockBoardHealthCodes.CmosVoltageMonitor:
                        this.UpdateMaxMinDouble(ref this.Voltage_3_3, (rawValue * 3) * this.LOCK_BOARD_ADC_COUNTS_TO_VOLTS);
                        break;

                    case LockBoardHealthCodes.Camera5VMonitor:
                        this.UpdateMaxMinDouble(ref this.Voltage_Camera_5, (rawValue * 3) * this.LOCK_BOARD_ADC_COUNTS_TO_VOLTS);
                        break;

                    case LockBoardHealthCodes.Lock5VMonitor:
                        this.UpdateMaxMinDouble(ref this.Voltage_Lock_5_7, (rawValue * 3) * this.LOCK_BOARD_ADC_COUNTS_TO_VOLTS);
                        break;

                    case LockBoardHealthCodes.LockCurrentMonitor:
                        // Uses a factor of 3.75 instead of 3. Example: a raw value of 100 gives
                        // 100 * 3.75 * 0.0032227 ≈ 1.21.
                        this.UpdateMaxMinDouble(ref this.PeakAmpsLockCurrent, (rawValue * 3.75) * this.LOCK_BOARD_ADC_COUNTS_TO_VOLTS);
                        break;

                    case LockBoardHealthCodes.AccelerometerX:
                        // The counts are converted to volts, then to g around the 1.65 reference.
                        // A raw value of 512 gives 1.65 V and 0 g. A raw value of 573 gives 1.8466
                        // V, and (1.8466 − 1.65) / 0.196 ≈ 1.00 g.
                        this.UpdateMaxMinDouble(ref this.AccelerometerX_G, this.AccelerometerVoltageToGs(rawValue * this.LOCK_BOARD_ADC_COUNTS_TO_VOLTS));
                        break;

                    case LockBoardHealthCodes.AccelerometerY:
                        this.UpdateMaxMinDouble(ref this.AccelerometerY_G, this.AccelerometerVoltageToGs(rawValue * this.LOCK_BOARD_ADC_COUNTS_TO_VOLTS));
                        break;

                    case LockBoardHealthCodes.Temperature:
                        // Example: a raw value of 6400 gives 6400 / 256 = 25.0.
                        this.UpdateMaxMinDouble(ref this.TemperatureDegC, rawValue / 256.0);
                        break;

                    // Reserved and firmware-version records are read and discarded, but they still
                    // count toward the log interval.
                    case LockBoardHealthCodes.Reserved:
                        break;

                    case LockBoardHealthCodes.FirmwareVersion:
                        break;

                    default:
                        // Unknown codes are logged as warnings and processing continues with the
                        // next record.
                        Log.Write(Log.Type.Warning, string.Format("Unknown health status from lock board code {0} value {1}", code.ToString(), rawValue));
                        break;
                }

                // This counts records, not messages. A 3-record message followed by a 5-record
                // message triggers the log at the end of the second message.
                this.mUpdateCount++;

                if (this.mUpdateCount == UPDATES_TO_LOG_WRITE_COUNT)
                {
                    this.mUpdateCount = 0;
                    Log.Write(this.LogInfo());
                }
            }
        }

        public bool ReportErrorStateHandler(ReportErrorStateErrors error)
        {
            // not used for this
            return false;
        }

        private double AccelerometerVoltageToGs(double voltage)
        {
            return (voltage - this.LOCK_BOARD_ACCEL_REF_VOLTAGE) / this.LOCK_BOARD_ACCEL_REF_DIVIDER;
        }

        /// <summary>
        /// Passed by ref so the first sample can create the object in the field itself. Fields stay
        /// null until their code arrives, and FormatLine prints a null field as "Null".
        /// </summary>
        private void UpdateMaxMinDouble(ref MaxMinDouble item, double value)
        {
            if (item == null)
            {
                item = new MaxMinDouble(value);
            }
            else
            {
                item.UpdateForNew(value);
            }
        }

        private const int column_1_size = 21;
        private const int info_columns_size = 7;

        private string FormatLine(string name, MaxMinDouble item)
        {
            if (item == null)
            {
                return string.Format("{0,21}\t{1,7}", name, "Null");
            }
            else
            {
                // Each number is right-aligned in a 7-character column with three decimals, under
                // a 21-character name column.
                return string.Format("{0,21}\t{1,7:0.000}\t{2,7:0.000}\t{3,7:0.000}\t{4,7}", name, item.Last, item.Max, item.Min, item.Count);
            }
        }

        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();

            // The header uses the same column widths as FormatLine, so the rows line up beneath
            // it.
            sb.AppendLine(string.Format("{0,21}\t{1,7}\t{2,7}\t{3,7}\t{4,7}", "LockBoardHealthInfo", "Last", "Max", "Min", "Count"));
            sb.AppendLine(this.FormatLine("Voltage_Ethernet_2_1*", this.Voltage_Ethernet_2_1));
            sb.AppendLine(this.FormatLine("Voltage_3_3", this.Voltage_3_3));
            sb.AppendLine(this.FormatLine("Voltage_Camera_5", this.Voltage_Camera_5));
            sb.AppendLine(this.FormatLine("Voltage_Lock_5_7", this.Voltage_Lock_5_7));
            sb.AppendLine(this.FormatLine("PeakAmpsLockCurrent", this.PeakAmpsLockCurrent));
            sb.AppendLine(this.FormatLine("AccelerometerX_G", this.AccelerometerX_G));
            sb.AppendLine(this.FormatLine("AccelerometerY_G", this.AccelerometerY_G));
            sb.AppendLine(this.FormatLine("TemperatureDegC*", this.TemperatureDegC));

            return sb.ToString();
        }
    }
}

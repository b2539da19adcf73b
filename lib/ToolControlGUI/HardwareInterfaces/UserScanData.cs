using ToolControlSystem.Enums;

namespace ToolControlGUI.HardwareInterfaces
{
    /// <summary>One read of a badge, tag or barcode: what was read and by which reader.</summary>
    public class UserScanData
    {
        /// <summary>What was read (a badge number, a barcode, keyed digits).</summary>
        public string ScanValue { get; }

        public UserScanSources ScanSource { get; }

        /// <summary>The reader's own id where it has one (an RFIDeas reader's device id); -1 otherwise.</summary>
        public int SourceId { get; }

        //---------------------------------------------------------------------------------------------
        public UserScanData(string scanValue, UserScanSources scanSource, int sourceId = -1)
        {
            ScanValue = scanValue;
            ScanSource = scanSource;
            SourceId = sourceId;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The scan for the log; a keyed value (a PIN) is not written out.</summary>
        public string LogInfo()
        {
            string value = ScanSource == UserScanSources.Keypad ? "(keyed)" : ScanValue;
            return $"{ScanSource} {(SourceId >= 0 ? "#" + SourceId + " " : "")}'{value}'";
        }
    }
}

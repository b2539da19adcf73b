namespace ToolControlSystem.Enums
{
    /// <summary>What kind of device parameter a <see cref="ParameterNamesDevice"/> value is.</summary>
    public static class ParameterNamesDeviceExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Settings of this device the service keeps a copy of, so that a re-imaged or replaced
        /// device gets them back. Identity, service connection and running status are not backed up.
        /// </summary>
        public static bool IsBackedUp(this ParameterNamesDevice name)
        {
            switch (name)
            {
                case ParameterNamesDevice.LockDelayCount:
                case ParameterNamesDevice.UnlockDelayCount:
                case ParameterNamesDevice.RfidReadTimeMilliSecs:
                case ParameterNamesDevice.RfidReaderConfig:
                case ParameterNamesDevice.RfidDiagnosticTag:
                case ParameterNamesDevice.SecondaryBadgeReaderDeviceID:
                case ParameterNamesDevice.ZoomIDEnabled:
                case ParameterNamesDevice.LabelPrinter:
                case ParameterNamesDevice.ReceiptPrinter:
                    return true;
                default:
                    return false;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A printer assignment of the station: printer name (text slot) and printer type (number slot).</summary>
        public static bool IsPrinter(this ParameterNamesDevice name)
        {
            return name == ParameterNamesDevice.LabelPrinter || name == ParameterNamesDevice.ReceiptPrinter;
        }
    }
}

namespace ToolControlSystem.Enums
{
    /// <summary>Reads a user scan's source.</summary>
    public static class UserScanSourcesExtensions
    {
        /// <summary>A credential typed on the keypad.</summary>
        private const int DATA_ID_KEYPAD = 1;
        /// <summary>A badge read by the reader at the device's screen.</summary>
        private const int DATA_ID_DEVICE_BADGE_READER = 2;
        /// <summary>A badge read by the reader at the device's door.</summary>
        private const int DATA_ID_DOOR_BADGE_READER = 3;
        private const int DATA_ID_RFID_READER = 4;
        private const int DATA_ID_BARCODE_SCANNER = 5;
        private const int DATA_ID_WEB = 6;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The number an access event log carries as its DataId for a credential scanned at this
        /// source: which reader of the device the credential came through (1 keypad, 2 the
        /// device's badge reader, 3 a door's badge reader, 4 RFID, 5 barcode scanner, 6 web). A
        /// portal's own badge reader is the one at its door, so on a portal both badge readers
        /// are 3.
        /// </summary>
        public static int GetDataIdValueForScanSource(this UserScanSources source, GuiTypes guiType)
        {
            switch (source)
            {
                case UserScanSources.Keypad:
                    return DATA_ID_KEYPAD;
                case UserScanSources.ComputerBadgeReader:
                    return guiType == GuiTypes.Portal ? DATA_ID_DOOR_BADGE_READER : DATA_ID_DEVICE_BADGE_READER;
                case UserScanSources.DoorBadgeReader:
                    return DATA_ID_DOOR_BADGE_READER;
                case UserScanSources.Rfid1:
                    return DATA_ID_RFID_READER;
                case UserScanSources.ScannerGun:
                case UserScanSources.BarCode:
                    return DATA_ID_BARCODE_SCANNER;
                case UserScanSources.WebTool:
                    return DATA_ID_WEB;
                default:
                    return 0;
            }
        }
    }
}

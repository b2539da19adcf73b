// English texts for the enum-value names the first-commit callers in src/ use.
// Texts used as string.Format patterns carry their {n} placeholders.
namespace ToolControlSystem.LocalizedEnums
{
    public static class EnumStrings
    {
        public static string HotLinkTargetTypes_DashboardTab => "Dashboard";
        public static string HotLinkTargetTypes_EmployeesTab => "Employees";
        public static string HotLinkTargetTypes_LocationsTab => "Locations";
        public static string HotLinkTargetTypes_ToolsTab => "Tools";
        public static string LogActions_RfidAntennaTest => "RFID antenna test";
        public static string SoundFiles_CalibrationStripPlaceInDrawer => "Place the calibration strip in drawer {0}";
        public static string SoundFiles_CalibrationStripPlaceInDrawer_Left => "Place the calibration strip on the left of drawer {0}";
        public static string SoundFiles_CalibrationStripPlaceInDrawer_Right => "Place the calibration strip on the right of drawer {0}";
        public static string SoundFiles_CloseDrawer => "Close the drawer";
        public static string SoundFiles_PickUsersForReturn => "Pick the users returning tools";
        public static string SoundFiles_PositionStripLocate => "Locate the position strip in drawer {0}";
        public static string SoundFiles_WhiteStripPlaceInDrawer => "Place the white strip in drawer {0}";
        public static string SoundFiles_WhiteStripPlaceInDrawer_Left => "Place the white strip on the left of drawer {0}";
        public static string SoundFiles_WhiteStripPlaceInDrawer_Right => "Place the white strip on the right of drawer {0}";
        public static string ToolStatuses_NeedsConfirm => "Needs confirm";
        public static string ToolStatuses_NotReturned => "Not returned";
        public static string ToolStatuses_UnlockedWithKey => "Unlocked with key";
        public static string ToolStatuses_WaitingForCourier => "Waiting for courier";
        public static string ToolStatuses_WaitingForEmployee => "Waiting for employee";
    }
}

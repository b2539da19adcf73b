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
        public static string SoundFiles_amsfCollectTrainingDataPrompt => "Collecting training data, keep the drawer open";
        public static string SoundFiles_amsfOpenDrawer1Inch => "Open the drawer one inch";
        public static string SoundFiles_amsfPositionUnpluggedTool => "Position the unplugged tool and open the drawer one inch";
        public static string SoundFiles_amsfRemoveNewTools => "Remove the new tools";
        public static string SoundFiles_amsfTrainingSuccess => "Training successful";
        public static string SoundFiles_Drawer_Training_DrawerAgain_Copy => "Open and close the drawer again";
        public static string SoundFiles_Drawer_Training_EnablePalletSignatures_Absent => "Remove the tools from the pallets, then open and close the drawer";
        public static string SoundFiles_Drawer_Training_EnablePalletSignatures_Absent_Pallet => "Remove the pallets, then open and close the drawer";
        public static string SoundFiles_Drawer_Training_EnablePalletSignatures_Present => "Put the tools on the pallets, then open and close the drawer";
        public static string SoundFiles_Drawer_Training_EnablePalletSignatures_PresentCopy => "Open and close the drawer again with the tools on the pallets";
        public static string SoundFiles_Drawer_Training_FullDrawer => "Put all tools in the drawer, then open and close it";
        public static string SoundFiles_Drawer_Training_FullDrawer_Absent => "Remove all tools from the drawer, then open and close it";
        public static string SoundFiles_Drawer_Training_FullDrawer_Absent_Pallet => "Remove all tools and pallets from the drawer, then open and close it";
        public static string SoundFiles_Drawer_Training_FullDrawer_Absent_Pocket => "Remove all tools from their pockets, then open and close the drawer";
        public static string SoundFiles_Drawer_Training_Tools => "Put the tools being trained in the drawer, then open and close it";
        public static string SoundFiles_Drawer_Training_Tools_Absent => "Remove the tools being trained, then open and close the drawer";
        public static string SoundFiles_Drawer_Training_Tools_Copy => "Open and close the drawer again with the tools being trained";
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

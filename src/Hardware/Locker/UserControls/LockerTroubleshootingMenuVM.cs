/*
 * Troubleshooting menu for a locker with five entries: RFID reader info, the antenna test, lock
 * diagnostics, service diagnostics and a forced reinitialise. The antenna test and lock
 * diagnostics both require the Device_TestRfidScan permission and receive the HAL plus the menu
 * item's callback. Reader info is added without a permission wrapper.
 */
using Common;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlDevice.OverlayControls;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
    public class LockerTroubleshootingMenuVM : AbstractDeviceMenuVM 
    {
        public LockerTroubleshootingMenuVM(IDeviceInfo info, ILockerHAL lockerHwAbstractionLayer) : base(info, GUIStrings.Troubleshooting)
        {
            mHAL = lockerHwAbstractionLayer;
            mMenuOptionsCollection.Add(new MainMenuItem($"{GUIStrings.Info}: {GUIStrings.RfidReader}", ReaderInfoSelected, ConditionLocations.LockerTroubleshootingMenuVM));
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess(ToolControlSystem.LocalizedEnums.EnumStrings.LogActions_RfidAntennaTest, info, Permissions.Device_TestRfidScan, ConditionLocations.AntennaTestVM, cb => new AntennaTestVM(info, mHAL, cb).Launch()));
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess($"{GUIStrings.Lock}: {GUIStrings.Diagnostics}", info, Permissions.Device_TestRfidScan, ConditionLocations.LockDiagnostics, cb => new LockDiagnosticsVM(info, mHAL, cb).Launch()));
            mMenuOptionsCollection.Add(MainMenuItemFactory.CreateServiceDiagnosticsWrappedAccessMenuItem(info));
            mMenuOptionsCollection.Add(MainMenuItemFactory.CreateForceReinitItem(info));
        }
        
        private void ReaderInfoSelected()
        {
            // If the HAL or its tag reader is missing, a not-available line is shown instead of
            // querying the reader.
            var readerInfo = mHAL?.TagReaderInterface is null ? $"{GUIStrings.RfidReader}: {GUIStrings.NotAvailable}" : mHAL.TagReaderInterface.GetReaderInfo();
            new DiagnosticsTextVM($"{GUIStrings.Info}: {GUIStrings.RfidReader}", readerInfo, Info).Launch();
        }

        private readonly ILockerHAL mHAL;
    }
}

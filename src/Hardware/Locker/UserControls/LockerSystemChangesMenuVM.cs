/*
 * System changes menu for a locker with a single entry, gated by the config-tracking permission.
 * The entry opens the service connection overlay for this device's serial number and passes it the
 * menu item's callback.
 */
using ToolControlDevice.OverlayControls;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
    public class LockerSystemChangesMenuVM : AbstractDeviceMenuVM 
    {
        public LockerSystemChangesMenuVM(IDeviceInfo info, ILockerHAL lockerHwAbstractionLayer) : base(info, GUIStrings.SystemChanges)
        {
            mMenuOptionsCollection.Add(new MenuItemWrappedAccess($"{GUIStrings.Change}: {GUIStrings.ServiceConnection}", info, Permissions.HostCommandsChangeConfigTracking, ConditionLocations.LockerSystemChangesMenuVM, cb =>
                new JoinServiceOverlayVM(info, info.Device.SerialNumber, null, cb, false).Launch()));
        }
    }
}

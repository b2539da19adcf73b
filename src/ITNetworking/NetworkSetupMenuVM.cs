using System;
using System.Diagnostics;

using Common;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.ITNetworking
{
    /// <summary>The View Model for the NetworkSetupMenu.</summary>
    /// <remarks>Used for the MaintenanceMenu and 'SuperMenu'.</remarks>
    /// <see cref="IDeviceInfo">Used to determine the GUI type to display.</see>
    public class NetworkSetupMenuVM : OverlayControls.AbstractDeviceMenuVM
    {
        private readonly Action mCallback;

        /// <summary>Initializes a new instance of the <see cref="NetworkSetupMenuVM" /> class.</summary>
        public NetworkSetupMenuVM(IDeviceInfo info, bool bypassPermissionCheck = false, Action callback = null)
            : base(info, GUIStrings.NetworkSetup)
        {
            // Stored so OnFinished can notify the caller when this menu closes; null means nobody
            // is told.
            mCallback = callback;

            //network setup
            //  note that this dll may run either on client or device
            
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.InternalNetwork + $" ({GUIStrings.Elevated})", InternalNetworkSetup, ConditionLocations.___0492_ShowInternalNetworkSetting, false, true));
            
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.WirelessNetworkProfiles, WirelessNetworkSetup, ConditionLocations.___0493_ShowWirelessNetworkProfiles));
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Network_Sharing, NetworkAndSharingCenter, ConditionLocations.___0494_CouldntLaunchNetworkCenter));
            
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.WindowsDeviceManager + $" ({GUIStrings.Elevated})", DeviceManagerElevated, ConditionLocations.___0495_CouldntLaunchDeviceManager, false, true));
            //  Note that the windows device manager also apply to device configuration except for IP configuration.

            mMenuOptionsCollection.Add(OverlayControls.MainMenuItemFactory.CreateDateTimeItem(bypassPermissionCheck));

            // Time sync is offered only when device parameters carry a service URL; the
            // null-conditional also covers a missing parameter block, so the menu still builds
            // without it.
            if (info.DeviceParameters?.ServiceUrl != null)
            {
                mMenuOptionsCollection.Add(OverlayControls.MainMenuItemFactory.CreateTimeSyncItem(info, info.DeviceParameters.ServiceUrl));
            }
        }

        private void WirelessNetworkSetup()
        {
            new WirelessNetworkVM(mDeviceInfo).Launch();
        }

        /// <summary>
        ///     Launches Windows Network Sharing Center
        /// </summary>
        /// <remarks>
        ///     For the local Pc the end user is the same as the localAdministrator which eliminates the need create a new elevated instance of the application.
        /// </remarks>
        private void NetworkAndSharingCenter()
        {
            // Launched as a normal process rather than elevated, relying on the local user being
            // the administrator.
            OperatingSystemProcessHelper.LaunchNormalProcess("control.exe", @"/name Microsoft.NetworkAndSharingCenter");
        }

        private void DeviceManagerElevated()
        {
            OperatingSystemProcessHelper.LaunchElevatedProcess("devmgmt.msc");
        }

        /// <summary>
        /// Starts DeviceConfig elevated and hidden. The ?? binds tighter than ?:, so "-test" is
        /// chosen when the hardware is simulated, or when no hardware layer is known and a debugger
        /// is attached.
        /// </summary>
        private void InternalNetworkSetup()
        {
            // ReSharper disable once PossibleNullReferenceException
            var testFlag = mDeviceInfo?.HardwareLayer?.IsSimulatedHardware ?? Debugger.IsAttached
                ? "-test" // This forces system to look locally for the network configuration, otherwise
                : "-network" // Prepare to transition to whatever value is on the file system (off network).
                ;

            OperatingSystemProcessHelper.LaunchElevatedProcess(
                "DeviceConfig.exe", // DeviceConfig is in local folder...
                $"{testFlag} -s",
                true,
                windowState: ProcessWindowStyle.Hidden
            );
        }

        protected override void OnFinished()
        {
            // The callback runs before the base finish logic, so the caller is notified while this
            // menu is still being torn down.
            mCallback?.Invoke();
            base.OnFinished();
        }

    }
}

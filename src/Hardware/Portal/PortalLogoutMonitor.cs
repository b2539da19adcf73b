/*
 * Keeps a portal login session alive while badges are being scanned, using the session timeout
 * from the device configuration.
 */
using ToolControlGUI;

namespace ToolControlDevice.Hardware.Portal
{
    internal class PortalLogoutMonitor : AbstractDeviceLogoutMonitor
    {
        public PortalLogoutMonitor(IDeviceInfo info) : base(info)
        {
            mInfo.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnUserScanReceivedEvent);
            // Built after the login: the countdown starts here.
            LoginUpdated(false);
        }

        public override void Dispose()
        {
            mInfo.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnUserScanReceivedEvent);
            base.Dispose();
        }

        /// <summary>
        /// Every user scan, from any user, restarts the countdown under the base class lock.
        /// </summary>
        private void OnUserScanReceivedEvent(ToolControlGUI.HardwareInterfaces.UserScanData userScanData)
        {
            lock (mLockObject)
            {
                Reset_NonStatic(false);
            }
        }

        protected override int GetIntervalInSeconds()
        {
            // Returns 0 when the device info, its config or the timeout setting is missing.
            return (mInfo as IDeviceInfo)?.DeviceConfig?.PortalSessionTimeoutSeconds ?? 0;
        }
    }
}

/*
 * Inactivity monitor for tool crib sessions. It restarts the countdown on every user scan, ignores
 * current-employee changes that the base monitor would otherwise react to, and takes its interval
 * from the device's crib session timeout.
 */
namespace ToolControlDevice.ToolCrib
{
    using Common;
    using Microsoft.Practices.Composite.Presentation.Events;
    using System;
    using System.Data.Common;
    using ToolControlGUI;
    using ToolControlGUI.HardwareInterfaces;
    using ToolControlGUI.ServiceInterface;
    using ToolControlGUI.Shared;
    using ToolControlSystem.Wcf;
    using ToolControlDatabase;

    public class ToolCribLogoutMonitor : AbstractDeviceLogoutMonitor
    {
        public ToolCribLogoutMonitor(IDeviceInfo info)
            : base(info)
        {
            this.mInfo.EventManager.GetEvent<ToolControlGUI.UserScanReceivedEvent>().Subscribe(this.OnUserScanReceivedEvent);
            this.LoginUpdated(false);
        }

        public override void Dispose()
        {
            // Unsubscribes before the base teardown so that no scan can reset a disposed monitor.
            this.mInfo.EventManager.GetEvent<ToolControlGUI.UserScanReceivedEvent>().Unsubscribe(this.OnUserScanReceivedEvent);
            base.Dispose();
        }

        protected override void OnCurrentEmployeeUpdatedEvent(WcfEmployee a)
        {
            // Nothing. Base class assumed the party was over when current employee changed, but not the case for TC
        }

        private void OnUserScanReceivedEvent(UserScanData a)
        {
            // The reset runs under the base class's lock object.
            lock (this.mLockObject)
            {
                this.Reset_NonStatic();
            }
        }

        protected override int GetIntervalInSeconds()
        {
            // Falls back to 0 when info is not device info or has no config.
            return ((this.mInfo as IDeviceInfo)?.DeviceConfig?.CribSessionTimeoutSeconds) ?? 0;
        }
    }
}

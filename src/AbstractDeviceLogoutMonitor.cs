/*
 * Extends the logout monitor so that it follows device operating-mode changes. A mode that asks to
 * suspend the auto-logout timer sets ignore mode and stops the timer, and any other mode clears
 * ignore mode and restarts it. The constructor subscribes to the mode event and Dispose
 * unsubscribes before disposing the base, so no handler runs against a disposed monitor.
 */
using ToolControlGUI.Shared;

namespace ToolControlDevice {

    public abstract class AbstractDeviceLogoutMonitor : AbstractLogoutMonitor {
        //---------------------------------------------------------------------------------------------------------------
        public AbstractDeviceLogoutMonitor(IDeviceInfo info) : base(info) {
            mInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>()
                .Subscribe(OnChangeDeviceOperatingModeEvent);
        }

        //---------------------------------------------------------------------------------------------------------------
        public override void Dispose() {
            mInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>()
                .Unsubscribe(OnChangeDeviceOperatingModeEvent);

            base.Dispose();
        }

        //---------------------------------------------------------------------------------------------------------------
        private void OnChangeDeviceOperatingModeEvent(DeviceOperatingModes newMode) {
            // The ignore flag and the timer change together under the base class's lock object.
            lock (mLockObject) {
                //this is a case where a test mode is requesting suspension

                if (newMode.SuspendAutoLogoutTimer()) {
                    mIsIgnoreMode = true;
                    Stop(true);
                }
                //else begin the autologout mode
                else {
                    mIsIgnoreMode = false;
                    Reset_NonStatic(true);
                }
            }
        }
    } //end of class
} //end of namespace

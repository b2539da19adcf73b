/*
 * Shows a timed logout warning with a list of warnings and a drawer monitor. Opening a drawer
 * while the warning is up ends it as if Finish had been pressed. The drawer subscription is added
 * in Activate and removed in OnFinished, and both steps are skipped when the hardware layer has no
 * drawer state provider. Each exit sets the callback to null after calling it, so only the first
 * outcome among Finish, Cancel and a drawer opening is reported.
 */
using System;
using System.Collections.Generic;
using Common;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// Logout warning that auto-closes after 10 seconds; the callback gets true to cancel the
    /// logout or false to go on with it.
    /// </summary>
    public class LogOutWarningVM : AbstractStandardDeviceOverlayVM
    {
        private readonly IToolboxHAL mHAL;

        private Action<bool> mCallback;
        public LogOutWarningVM(List<string> warnings, DrawerStateMonitor drawerMonitor, IToolboxHAL hal, IDeviceInfo info, Action<bool> callback)
            :base(GUIStrings.LogoutErrorPrompt, info, HelpMenuKey.None, startOpen: false, closingSeconds: 10, displayKeypadOption: false, cancelAction: null)
        {
            mHAL = hal;
            mCallback = callback;
            WarningList = warnings;
            DrawerMonitor = drawerMonitor;

        }

        public DrawerStateMonitor DrawerMonitor { get; }

        public List<string> WarningList { get; }

        public override void Activate()
        {
            if(mHAL.DrawerStateChangeProvider != null)
                mHAL.DrawerStateChangeProvider.DrawerStateChangedEvent += OnDrawerStateChanged;

            // An information sound is requested before the base class activates the overlay.
            base.Info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Information));
            base.Activate();
        }

        protected override void OnFinished()
        {
            if(mHAL.DrawerStateChangeProvider != null)
                mHAL.DrawerStateChangeProvider.DrawerStateChangedEvent -= OnDrawerStateChanged;

            base.OnFinished();
        }
        protected override void CancelCommandExecute()
        {
            mCallback?.Invoke(false);
            mCallback = null;
            base.CancelCommandExecute();
        }

        /// <summary>
        /// Finish is always enabled, so the operator can cancel the logout at any time.
        /// </summary>
        protected override bool FinishCommandCanExecute()
        {
            return true;
        }

        protected override void FinishCommandExecute()
        {
            mCallback?.Invoke(true);
            mCallback = null;
            base.FinishCommandExecute();
        }

        private void OnDrawerStateChanged(DrawerStateChangeData data)
        {
            // Only opening events count; closing a drawer leaves the warning on screen.
            if (data.IsOpen)
            {
                Log.Write("User opened drawer, cancelling logout");
                // The drawer path goes through FinishCommandExecute, so the callback receives
                // true, the same as pressing Finish.
                FinishCommandExecute();
            }
        }



    }
}

/*
 * Puts the toolbox into the requested secure mode and reports the outcome once through a callback.
 * CheckPrecondition lets the mode change go ahead only while no drawer is open. Otherwise it shows
 * a close-drawers overlay and waits for a close event, which dismisses the overlay and calls
 * StartProcess again. ResultReceived and CancelInternal share the mFinished flag under
 * mLockingObject, so the callback fires at most once.
 */
using System;
using System.Threading;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlGUI.Shared;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolBoxSecureHelper : AbstractToolBoxStateChanger
    {
        private readonly Action<ConditionCodes> mCallback;

        private MessageOverlayVM mUserMessageOverlay;

        public ToolBoxSecureHelper(ToolControlGUI.IDisplayManagerInfo info, SystemModes secureMode, Action<ConditionCodes> callback, bool allowShutdown = false, bool allowContinueWithError = false)
            : base(secureMode, info, allowShutdown, allowContinueWithError, true)
        {
            mCallback = callback;
        }

        protected override void Setup()
        {
            //no pre-op needs
        }

        protected override bool CheckPrecondition()
        {
            lock (mLockingObject)
            {
                if (mFinished)
                {
                    return false;
                }
            }
            // Returning false here holds back the mode change until
            // OnDrawerStateChangeWaitingForClosed starts the process again.
            if (mHal.DrawerStateChangeProvider.DrawerStateStatus.IsOpen)
            {
                mHal.DrawerStateChangeProvider.DrawerStateChangedEvent += OnDrawerStateChangeWaitingForClosed;
                mUserMessageOverlay = new MessageOverlayVM(GUIStrings.CloseDrawersWarning, mInfo, OnMessageOverlayResponse, 0, false);
                mUserMessageOverlay.Launch();
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Sets mFinished under mLockingObject, like CancelInternal.
        /// </summary>
        protected override void ResultReceived(ConditionCodes result)
        {
            lock (mLockingObject)
            {
                if (!mFinished)
                {
                    mFinished = true;
                    mCallback?.Invoke(result);
                }
            }
        }

        /// <summary>
        /// continueWithError reports CommandError and anything else reports Cancelled. A call after
        /// the result has already been delivered does nothing.
        /// </summary>
        protected override void CancelInternal(bool continueWithError)
        {
            lock (mLockingObject)
            {
                if (!mFinished)
                {
                    mFinished = true;
                    if (continueWithError)
                    {
                        mCallback?.Invoke(ConditionCodes.CommandError);
                    }
                    else
                    {
                        mCallback?.Invoke(ConditionCodes.Cancelled);
                    }
                }
            }
        }

        private void OnMessageOverlayResponse()
        {
            // Clearing the reference makes the later FinishCommand call a no-op once the user has
            // answered the overlay.
            mUserMessageOverlay = null;
        }

        private void OnDrawerStateChangeWaitingForClosed(DrawerStateChangeData newStatus)
        {
            if (!newStatus.IsOpen)
            {
                mUserMessageOverlay?.FinishCommand.Execute(null);
                // Unsubscribing before StartProcess keeps later close events from starting the
                // process again. The 1.5 second wait runs on the event's thread.
                mHal.DrawerStateChangeProvider.DrawerStateChangedEvent -= OnDrawerStateChangeWaitingForClosed;
                Thread.Sleep(1500);
                StartProcess();
            }
        }
    }
}

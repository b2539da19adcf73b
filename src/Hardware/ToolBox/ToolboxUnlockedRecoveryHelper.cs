/*
 * Brings a toolbox back to operations mode after it was unlocked unexpectedly. The error message
 * tells the user to close the drawers and check the key. The first precondition check sends an
 * Error result and returns false, and later checks return true. Whichever comes first, a result or
 * a cancel, is passed to the callback once, guarded by mFinished under mLockingObject.
 */
using System;
using ToolControlDevice.Hardware.Commands;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolboxUnlockedRecoveryHelper : AbstractToolBoxStateChanger
    {
        private readonly Action<ConditionCodes> mCallback;
        private bool mFirstTime = true;
        protected override string ErrorMessage { get; } = GUIStrings.UnlockedUnexpectedly + "\n" +
                                                  GUIStrings.CloseDrawersWarning + "\n" +
                                                  GUIStrings.CheckKeyWarning;
        public ToolboxUnlockedRecoveryHelper(IDisplayManagerInfo info, Action<ConditionCodes> callback) 
            : base(SystemModes.Operations, info, true, false, false)
        {
            mCallback = callback;
        }
        
        protected override void Setup()
        {
        }

        protected override bool CheckPrecondition()
        {
            // On the first call, an Error result is sent and the check fails. Every later call
            // passes.
            if (mFirstTime)
            {
                mFirstTime = false;
                OnSendNewModeResult(CommandResults.Error);
                return false;
            }

            return true;
        }

        protected override void ResultReceived(ConditionCodes result)
        {
            lock (mLockingObject)
            {
                // mFinished is shared with CancelInternal, so only the first of a result or a
                // cancel invokes the callback.
                if (!mFinished)
                {
                    mFinished = true;
                    mCallback?.Invoke(result);
                }
            }
        }

        protected override void CancelInternal(bool continueWithError)
        {
            lock (mLockingObject)
            {
                if (mFinished) return;
                mFinished = true;
                // continueWithError maps to UnlockFailed; otherwise the callback gets Cancelled.
                if (continueWithError)
                {
                    mCallback?.Invoke(ConditionCodes.UnlockFailed);
                }
                else
                {
                    mCallback?.Invoke(ConditionCodes.Cancelled);
                }
            }
        }
    }
}

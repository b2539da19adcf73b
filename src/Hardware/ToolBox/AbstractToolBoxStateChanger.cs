/*
 * Drives a toolbox through a change of system mode and handles failure with a dialog that can be
 * retried. ChangeState stores the hardware layer, lets the subclass run Setup once, and then
 * starts the attempt. Each attempt checks the subclass precondition and sends the new mode with
 * OnSendNewModeResult as the reply handler. On success, any open failure dialog is closed and the
 * subclass receives OK_Passed. A first failure opens a LockFailDialogVM that is handed this
 * object. Later failures go to that dialog's RetryCallback instead of opening a second dialog.
 * Cancel closes the dialog and leaves the final outcome to the subclass.
 */
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Toolbox.UserControls;
using ToolControlGUI;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox
{
    public abstract class AbstractToolBoxStateChanger : IDeviceChangeStateTransitionHelper
    {
        /// <summary>
        /// Guards the success path so that closing the dialog and reporting the result happen
        /// together.
        /// </summary>
        protected readonly object mLockingObject = new object();
        private readonly SystemModes mNewMode;
        protected IToolboxHAL mHal;
        /// <summary>
        /// Not read or written here; subclasses set it when they finish.
        /// </summary>
        protected bool mFinished;
        protected readonly IDisplayManagerInfo mInfo;
        /// <summary>
        /// Null while no failure is shown. A non-null value sends later failures to the existing
        /// dialog.
        /// </summary>
        private LockFailDialogVM mFailureDialogVM;
        private readonly bool mAllowShutdown;
        private readonly bool mAllowContinueWithError;
        private readonly bool mAllowCancel;

        protected AbstractToolBoxStateChanger(SystemModes newMode, IDisplayManagerInfo info, bool allowShutdown, bool allowContinueWithError, bool allowCancel)
        {
            mAllowContinueWithError = allowContinueWithError;
            mAllowShutdown = allowShutdown;
            mAllowCancel = allowCancel;

            mNewMode = newMode;
            mInfo = info;
        }

        protected abstract bool CheckPrecondition();

        protected abstract void ResultReceived(ConditionCodes result);

        protected abstract void CancelInternal(bool continueWithError);

        /// <summary>
        /// Picks the failure text by direction. Locked modes ask the operator to close the drawers
        /// and check the key; any other mode asks the operator to pull the drawer open.
        /// </summary>
        protected virtual string ErrorMessage
        {
            get
            {
                if (mNewMode.IsLockedMode()) //is lock
                {
                    return GUIStrings.Lock + ": " + GUIStrings.Failed + "\n" + GUIStrings.CloseDrawersWarning + "\n" +
                           GUIStrings.CheckKeyWarning;
                }

                return GUIStrings.Unlock + ": " + GUIStrings.Failed + "\n" + GUIStrings.OpenDrawerPullWarning;
            }
        }
                
        /// <summary>
        /// mHal must be stored before Setup and the send, because both use it.
        /// </summary>
        public void ChangeState(IToolboxHAL hal)
        {
            mHal = hal;
            Setup();

            StartProcess();
        }
        /// <summary>
        /// Starts the check and the send again without calling Setup, so any subscriptions made in
        /// Setup are not added a second time.
        /// </summary>
        public void Retry()
        {
            StartProcess();
        }

        /// <summary>
        /// The dialog is closed and cleared first, so a late failure reply would open a new dialog
        /// rather than reach this one.
        /// </summary>
        public void Cancel(bool continueWithError = false)
        {
            if (mFailureDialogVM != null)
            {
                mFailureDialogVM.Close();
                mFailureDialogVM = null;
            }
            CancelInternal(continueWithError);
            
        }

        protected abstract void Setup();

        protected void StartProcess()
        {
            // A false precondition sends nothing, and neither the result handler nor the dialog
            // runs.
            if (CheckPrecondition())
            {
                SendNewModeCommand();
            }
        }

        private void SendNewModeCommand()
        {
            mHal.SendSetSystemMode(mNewMode, OnSendNewModeResult);
        }

        protected void OnSendNewModeResult(CommandResults result)
        {
            if (result == CommandResults.Success)
            {
                lock (mLockingObject)
                {
                    if (mFailureDialogVM != null)
                    {
                        mFailureDialogVM.Close();
                        mFailureDialogVM = null;
                    }

                    ResultReceived(ConditionCodes.OK_Passed);
                }
            }
            else
            {
                if (mFailureDialogVM == null)
                {
                    // The dialog receives this object along with the allow flags given to the
                    // constructor. The retry label reads, for example, Retry: Lock for a locked
                    // target mode.
                    mFailureDialogVM = new LockFailDialogVM(mInfo, ErrorMessage, GUIStrings.Retry + ": " + (mNewMode.IsLockedMode() ? GUIStrings.Lock : GUIStrings.Unlock), this, mAllowContinueWithError, mAllowShutdown, mAllowCancel);
                    mFailureDialogVM.Launch();
                }
                else
                {
                    mFailureDialogVM.RetryCallback();
                }
            }
        }
    }
}

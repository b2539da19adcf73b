using System;
using System.Threading.Tasks;
using Common;
using ToolControlSystem;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Shows a wait message while work runs on a worker thread, then closes and runs the success
    /// callback. If the work throws, the error is logged and shown; where retry is enabled the user
    /// may run the work again (Retry) or give up (Cancel), and giving up runs the error callback.
    /// </summary>
    public class PleaseWaitVM : AbstractOverlayVM
    {
        private readonly Action mWork;
        private readonly ConditionLocations mLocation;
        private readonly Action mSuccessCallback;
        private readonly bool mEnableRetry;
        private readonly Action mErrorCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="work">The work, run on a worker thread once the message is shown.</param>
        /// <param name="message">The wait message.</param>
        /// <param name="info">The display it is shown on.</param>
        /// <param name="location">The location named when the work fails.</param>
        /// <param name="successCallback">Runs after the work succeeded.</param>
        /// <param name="enableRetry">Whether the user may run failed work again.</param>
        /// <param name="errorCallback">Runs after the work failed.</param>
        public PleaseWaitVM(Action work, string message, IDisplayManagerInfo info, ConditionLocations location,
            Action successCallback = null, bool enableRetry = true, Action errorCallback = null)
            : base(info)
        {
            mWork = work;
            Message = message;
            mLocation = location;
            mSuccessCallback = successCallback;
            mEnableRetry = enableRetry;
            mErrorCallback = errorCallback;
        }

        public string Message { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>The wait message cannot be cancelled.</summary>
        protected override bool CancelCommandCanExecute()
        {
            return false;
        }

        //---------------------------------------------------------------------------------------------
        public override void Activate()
        {
            base.Activate();
            Task.Run(RunWork);
        }

        //---------------------------------------------------------------------------------------------
        private void RunWork()
        {
            ConditionInfo error = null;
            try
            {
                mWork?.Invoke();
            }
            catch (Exception ex)
            {
                error = ExceptionHelper.LogException(mLocation, ex);
            }

            HardCancel(error == null ? OverlayFinishTypes.OperationCompleted : OverlayFinishTypes.FinishedFailure);

            if (error == null)
            {
                ExceptionHelper.ExceptionDisplayHandler(mLocation, Info, () => mSuccessCallback?.Invoke());
                return;
            }
            if (mEnableRetry)
            {
                new DialogOverlayVM(error.DisplayString(), Info, OnRetryAnswer, GUIStrings.Retry, GUIStrings.Cancel).Launch();
            }
            else
            {
                new ErrorMessageOverlayVM(error, Info, RunErrorCallback).Launch();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Retry shows a new wait message running the same work; Cancel gives up.</summary>
        private void OnRetryAnswer(bool retry)
        {
            Log.Write($"Failed work at {mLocation}: user chose {(retry ? "retry" : "cancel")}");
            if (retry)
            {
                new PleaseWaitVM(mWork, Message, Info, mLocation, mSuccessCallback, mEnableRetry, mErrorCallback).Launch();
            }
            else
            {
                RunErrorCallback();
            }
        }

        //---------------------------------------------------------------------------------------------
        private void RunErrorCallback()
        {
            ExceptionHelper.ExceptionDisplayHandler(mLocation, Info, () => mErrorCallback?.Invoke());
        }
    }
}

using System;
using System.Threading.Tasks;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A standard overlay around a body view model (<see cref="IStandardOverlayContent"/>): the body
    /// enables Finish and Cancel and is asked, on a worker thread, whether the overlay may finish
    /// or close. When the overlay has finished, a disposable body is disposed and the finished
    /// callback is called.
    /// </summary>
    public class StandardOverlayVM : AbstractStandardDeviceOverlayVM, IStandardOverlay
    {
        private readonly IStandardOverlayContent mContent;
        private readonly Action<object> mFinishedCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="userInstructions">The text at the top of the overlay.</param>
        /// <param name="content">The body.</param>
        /// <param name="helpKey">The overlay's help topic.</param>
        /// <param name="startOpen">Whether the overlay's body starts expanded.</param>
        /// <param name="closingSeconds">Seconds after activation at which the overlay cancels itself; 0 never.</param>
        /// <param name="displayKeypadOption">Whether the on-screen keypad button is offered.</param>
        /// <param name="finishedCallback">Called with null once the overlay has finished, however it did.</param>
        public StandardOverlayVM(IDisplayManagerInfo info, string userInstructions, IStandardOverlayContent content,
            HelpMenuKey helpKey = HelpMenuKey.None, bool startOpen = true, int closingSeconds = 0, bool displayKeypadOption = true,
            Action<object> finishedCallback = null)
            : base(userInstructions, info, helpKey, startOpen, closingSeconds, displayKeypadOption)
        {
            mContent = content;
            mFinishedCallback = finishedCallback;
        }

        public object ContentVM => mContent;

        public bool IsHorizontallyMaximized => false;

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return mContent?.CanFinish ?? true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Asks the body on a worker thread; finishes when it agrees.</summary>
        protected override void FinishCommandExecute()
        {
            Task.Run(() => ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.Overlay, Info, () =>
            {
                if (mContent == null || mContent.FinishRequest())
                {
                    base.FinishCommandExecute();
                }
            }));
        }

        //---------------------------------------------------------------------------------------------
        protected override bool CancelCommandCanExecute()
        {
            return mContent?.CanCancel ?? true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Asks the body on a worker thread; closes when it agrees.</summary>
        protected override void CancelCommandExecute()
        {
            Task.Run(() => ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.Overlay, Info, () =>
            {
                if (mContent == null || mContent.CancelRequest())
                {
                    base.CancelCommandExecute();
                }
            }));
        }

        //---------------------------------------------------------------------------------------------
        protected override void OnFinished()
        {
            base.OnFinished();
            try
            {
                (mContent as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            mFinishedCallback?.Invoke(null);
        }
    }
}

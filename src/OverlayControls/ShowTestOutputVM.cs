/*
 * Shows text produced by a callback supplied by the caller, with a refresh command that re-runs
 * the callback and stamps the result with the display's id and time.
 */
using System;

using ToolControlGUI.Shared;
using ToolControlGUI;
using ToolControlSystem.Enums;
using System.Windows.Input;

namespace ToolControlDevice.OverlayControls
{
    public class ShowTestOutputVM : AbstractStandardDeviceOverlayVM
    {
        #region fields

        /// <summary>
        /// Called on every activation and every refresh; its return value replaces the displayed
        /// output.
        /// </summary>
        private readonly Func<string> mGetTestInfoCallback;

        private string mTestOutput = "";

        #endregion

        public ShowTestOutputVM(IDisplayManagerInfo info, string title, Func<string> getTestInfoCallback, ConditionLocations conditionLocation)
            : base(title, info)
        {
            mGetTestInfoCallback = getTestInfoCallback;
            RefreshCommand = new AdvancedCommand(info.ErrorHandlerFactory, conditionLocation, HandlerType.FunctionCallForQueue) { CanExecuteDelegate = x => true, ExecuteDelegate = x => RefreshTestInfo() };
        }

        public ICommand RefreshCommand { get; }

        public override void Activate()
        {
            // Fetched before the base activation runs, so the output is already filled in.
            RefreshTestInfo();
            base.Activate();
        }
            
        public string TestOutput
        {
            get { return mTestOutput; }
            set
            {
                mTestOutput = value;
                OnPropertyChanged("TestOutput");
            }
        }

        /// <summary>
        /// The setter raises no notification; RefreshTestInfo raises it explicitly after assigning.
        /// </summary>
        public string TestInfo { get; private set; }

        private void RefreshTestInfo()
        {
            TestOutput = mGetTestInfoCallback.Invoke();
            TestInfo = Info.IdAndTimeStamp();
            OnPropertyChanged(nameof(TestInfo));
        }
    }
}

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Common;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Diagnostics
{
    /// <summary>
    /// A diagnostics screen: a title and subtitle, the rows of its steps
    /// (<see cref="DiagnosticTestMonitor"/>, added as they run), a stamp of the display and time of
    /// the last update, menu buttons that start the steps (disabled while a process runs), an
    /// optional settings button, and Finish once the process has succeeded. Adding a row finishes
    /// the earlier rows that allow auto-finish; closing the screen finishes them too and stops the
    /// rows' timers.
    /// </summary>
    public abstract class AbstractDiagnosticsVM : AbstractMenuVM
    {
        private readonly ObservableCollection<DiagnosticTestMonitor> mTestItems = new ObservableCollection<DiagnosticTestMonitor>();
        private bool mProcessActive;
        private bool mSuccessful;
        private string mTestInfo;

        //---------------------------------------------------------------------------------------------
        /// <param name="title">The screen's title.</param>
        /// <param name="info">The display the screen is shown on.</param>
        /// <param name="subTitle">A second line under the title (e.g. the device's location); null for none.</param>
        protected AbstractDiagnosticsVM(string title, IDisplayManagerInfo info, string subTitle = null)
            : base(info, title)
        {
            SubTitle = subTitle;
            TestItems = new ReadOnlyObservableCollection<DiagnosticTestMonitor>(mTestItems);
            SettingsCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay)
            {
                CanExecuteDelegate = x => !IsFinished && SettingsCommandCanExecute(),
                ExecuteDelegate = x => SettingsCommandExecute()
            };
        }

        public string SubTitle { get; }

        /// <summary>The rows, in the order added.</summary>
        public ReadOnlyObservableCollection<DiagnosticTestMonitor> TestItems { get; }

        /// <summary>The display and time of the last update (see <see cref="UpdateTestInfo"/>).</summary>
        public string TestInfo
        {
            get => mTestInfo;
            private set
            {
                mTestInfo = value;
                OnPropertyChanged(nameof(TestInfo));
            }
        }

        /// <summary>Whether a process runs (the menu buttons are disabled meanwhile).</summary>
        public bool ProcessActive
        {
            get => mProcessActive;
            set
            {
                mProcessActive = value;
                OnPropertyChanged(nameof(ProcessActive));
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        /// <summary>Whether the process has succeeded.</summary>
        public bool Successful
        {
            get => mSuccessful;
            set
            {
                mSuccessful = value;
                OnPropertyChanged(nameof(Successful));
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        /// <summary>Opens the screen's settings, when it has any.</summary>
        public ICommand SettingsCommand { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stamps the screen with the display and the current time.</summary>
        protected void UpdateTestInfo()
        {
            TestInfo = Info.IdAndTimeStamp();
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Adds a row at the end (once), first finishing as passed the unfinished rows that allow
        /// auto-finish.
        /// </summary>
        protected void AddTestItem(DiagnosticTestMonitor monitor)
        {
            if (monitor == null)
            {
                return;
            }
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                if (mTestItems.Contains(monitor))
                {
                    return;
                }
                AutoFinishRows();
                mTestItems.Add(monitor);
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Removes every row (stopping their timers).</summary>
        protected void ClearTestItems()
        {
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                foreach (DiagnosticTestMonitor monitor in mTestItems)
                {
                    monitor.Dispose();
                }
                mTestItems.Clear();
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The menu buttons are disabled while a process runs.</summary>
        protected override bool MenuOptionSelectCommandCanExecute(IMenuButtonProvider option)
        {
            return !ProcessActive;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Finish is enabled once the process has succeeded and stopped.</summary>
        protected override bool FinishCommandCanExecute()
        {
            return Successful && !ProcessActive;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the settings button is enabled; by default the screen has no settings.</summary>
        protected virtual bool SettingsCommandCanExecute()
        {
            return false;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Opens the screen's settings; subclasses that enable the button say how.</summary>
        protected virtual void SettingsCommandExecute()
        {
            Log.Write($"{GetType().Name} has no settings");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Finishes the auto-finish rows and stops the timers of all rows.</summary>
        protected override void OnFinished()
        {
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                AutoFinishRows();
                foreach (DiagnosticTestMonitor monitor in mTestItems)
                {
                    monitor.Dispose();
                }
            });
            base.OnFinished();
        }

        //---------------------------------------------------------------------------------------------
        private void AutoFinishRows()
        {
            foreach (DiagnosticTestMonitor row in mTestItems.Where(r => r.AllowAutoFinish && !r.IsFinished).ToList())
            {
                row.Finish(ConditionCodes.Success);
            }
        }
    }
}

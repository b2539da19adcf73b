/*
 * Any mouse press on the summary view restarts its view model's timer on a background thread, with
 * exceptions logged.
 */
using ToolControlGUI;
using System.Windows.Controls;
using System.Windows.Input;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
    public partial class LockerSummaryDisplayView : UserControl
    {
        private LockerSummaryDisplayVM mVM;

        public LockerSummaryDisplayView()
        {
            InitializeComponent();
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The first successful cast is cached, so a later DataContext change is not picked up.
            mVM ??= DataContext as LockerSummaryDisplayVM;
            if (mVM is not null)
            {
                ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(mVM.ResetTimer);
            }
        }
    }
}

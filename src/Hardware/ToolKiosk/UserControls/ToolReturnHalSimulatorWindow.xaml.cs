using System.Windows;
using ToolControlGUI;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.ToolKiosk.UserControls
{
    /// <summary>
    /// Interaction logic for ToolReturnHalSimulatorWindow.xaml
    /// </summary>
    public partial class ToolReturnHalSimulatorWindow : Window
    {
        ToolReturnHALMock mHardwareMock;

        /// <summary>
        /// The information with regards to the device
        /// </summary>
        private readonly IDeviceInfo mInfo;

        public ToolReturnHalSimulatorWindow(ToolReturnHALMock toolReturnHal, IDeviceInfo info)
        {
            mHardwareMock = toolReturnHal;
            mInfo = info;
            DataContext = mHardwareMock;
            InitializeComponent();

            // These events are asynchrous because HAL processing may occur in the pipeline event: A master report
            // We can't do a HAL Reinitialize from a call that itself is within the HAL pipeline being carried out on a HAL Instance
            // that we will be disposing (deadlock)
            mInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Subscribe(OnWindowReinitializeRequested, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.UIThread, true);
            // Docks the window to the right edge of the primary screen at full working height.
            // Width must already be set, which is why this comes after InitializeComponent.
            Left = SystemParameters.PrimaryScreenWidth - Width;
            Top = 0;
            Height = SystemParameters.MaximizedPrimaryScreenHeight;
        }

        /// <summary>
        /// The window needs to be reinitialized.  This means tell others, close the window and await reopening into the GUI markup.
        /// </summary>
        private void OnWindowReinitializeRequested(object obj)
        {
            // Run this stuff with system blocker handling etc.
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.ToolReturnInitialization, mInfo, () =>
            {
                // Disposal runs on the background task and not inside the HAL pipeline event.
                // Close is then marshalled back to the UI thread. The fallback action closes the
                // window even if the task fails.
                this.Dispose();
                ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(() => this.Close());
            }, () => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(() => this.Close()));
        }

        public void Dispose()
        {
            // Unsubscribe first so a second reinitialize request cannot arrive while the mock is
            // being disposed. Nulling the mock makes repeated Dispose calls harmless.
            mInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Unsubscribe(OnWindowReinitializeRequested);
            mHardwareMock?.Dispose();
            mHardwareMock = null;
        }
    }
}

/*
 * Side window that hosts a HAL simulator view model over a mock toolbox HAL, docked to the right
 * edge of the primary screen at full working height. On WindowReinitializeRequestEvent it
 * unsubscribes, disposes the view model and closes itself.
 */
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDevice.Hardware.ToolBox;
using ToolControlGUI;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox.UserControls
{
    /// <summary>
    /// Interaction logic for ToolboxHALSimulatorWindow.xaml
    /// </summary>
    public partial class ToolboxHalSimulatorWindow
    {
        private HALSimulatorVM mSimulatorVM;

        public ToolboxHalSimulatorWindow(ToolboxHALMock toolboxHal, IDeviceInfo info) 
        {
            // The view model is the DataContext before InitializeComponent runs, so XAML bindings
            // resolve against it from the start.
            mSimulatorVM = new HALSimulatorVM(toolboxHal, info);
            mInfo = info;
            DataContext = mSimulatorVM;
            InitializeComponent();
            // The subscription is delivered on the UI thread and keeps a strong reference to this
            // window. That is why Dispose must unsubscribe explicitly.
            mInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Subscribe(OnWindowReinitializeRequested, ThreadOption.UIThread, true);
            // Width comes from the XAML loaded above, so this aligns the window's right edge with
            // the screen's.
            Left = System.Windows.SystemParameters.PrimaryScreenWidth - Width;
            Top = 0;
            Height = System.Windows.SystemParameters.MaximizedPrimaryScreenHeight;
        }

        private readonly IDeviceInfo mInfo;

        private void OnWindowReinitializeRequested(object obj)
        {
            // Close is queued to the UI thread both after Dispose and from the helper's second
            // delegate.
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.TOOLBOX_HAL_SIMULATOR_WINDOW, mInfo, () =>
            {
                Dispose();
                ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(Close);
            }, () => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(Close));
        }

        public void Dispose()
        {
            mInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Unsubscribe(OnWindowReinitializeRequested);
            mSimulatorVM?.Dispose();
            // After this, InjectToolDetectMonitor would throw, so injection must happen before
            // disposal.
            mSimulatorVM = null;
        }

        public void InjectToolDetectMonitor(ToolDetectionMonitor monitor)
        {
            mSimulatorVM.DetectionMonitor = monitor;
        }
    }
}

/*
 * A simulator window bound to a PortalHALMock that docks on the right edge of the primary screen
 * and closes itself when a window reinitialize request is published. The constructor subscribes to
 * that event, and Dispose unsubscribes and drops the mock.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlGUI;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Portal.UserControls
{
    /// <summary>
    /// Interaction logic for HalSimulatorWindow.xaml
    /// </summary>
    public partial class HalSimulatorWindow : Window
    {
        private PortalHALMock mHardwareMock;
        private readonly IDeviceInfo mDeviceInfo;

        public HalSimulatorWindow(PortalHALMock portalHAL, IDeviceInfo deviceInfo)
        {
            mHardwareMock = portalHAL;
            mDeviceInfo = deviceInfo;
            DataContext = mHardwareMock;
            InitializeComponent();            
            // With keepSubscriberReferenceAlive set to true, the event holds a strong reference to
            // this window until Dispose unsubscribes.
            mDeviceInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Subscribe(OnWindowReinitializeRequested, ThreadOption.UIThread, true);

            // Runs after InitializeComponent so that Width already holds the XAML value when the
            // window is right-aligned, and the height fills the work area.
            Left = System.Windows.SystemParameters.PrimaryScreenWidth - Width;
            Top = 0;
            Height = System.Windows.SystemParameters.WorkArea.Height;
        }

        private void OnWindowReinitializeRequested(object obj)
        {
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.SimulatorWindow, mDeviceInfo,
                () =>
                {
                    // Unsubscribes before closing, and Close is queued onto the UI thread. The
                    // second delegate also only queues Close.
                    Dispose();
                    ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(Close);
                }, 
                () => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(Close));
        }

        public void Dispose()
        {
            mDeviceInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Unsubscribe(OnWindowReinitializeRequested);
            mHardwareMock = null;
        }
    }
}

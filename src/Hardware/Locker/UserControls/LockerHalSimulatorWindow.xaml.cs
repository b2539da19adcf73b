/*
 * Side window for the simulated locker HAL, bound to a HALSimulatorLockerVM built from the mock.
 * It stays subscribed to the window reinitialize event until that event arrives, then disposes
 * itself and closes.
 */
using System;
using System.Windows;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
    public partial class LockerHalSimulatorWindow : Window
    {
        public LockerHalSimulatorWindow(LockerHALMock lockerHal, IDeviceInfo info)
        {
            mSimulatorVM = new HALSimulatorLockerVM(lockerHal, info);
            
            mInfo = info;
            // The data context is set before InitializeComponent, so bindings created while
            // loading the XAML already see the view model.
            DataContext = mSimulatorVM;
            
            InitializeComponent();
            
            mInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().
                Subscribe(OnWindowReinitializeRequested, ThreadOption.UIThread, true);
            
            // Docks the window to the right edge of the primary screen at full maximized height,
            // using the Width in effect after InitializeComponent.
            Left = SystemParameters.PrimaryScreenWidth - Width;
            Top = 0;
            Height = SystemParameters.MaximizedPrimaryScreenHeight;
        }

        private void OnWindowReinitializeRequested(object obj)
        {
            // Both actions end by closing the window on the UI thread; only the first one disposes
            // it.
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.LockerHalSimulatorWindow, mInfo,
                () =>
                {
                    Dispose();
                    ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(Close);
                },
                () => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(Close));
        }
        
        public void Dispose()
        {
            mInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Unsubscribe(OnWindowReinitializeRequested);
            mSimulatorVM?.Dispose();
            // Clearing the reference makes a second Dispose skip the view model.
            mSimulatorVM = null;
        }
        
        private HALSimulatorLockerVM mSimulatorVM;
        private readonly IDeviceInfo mInfo;
    }
}

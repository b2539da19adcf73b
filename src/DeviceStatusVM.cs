/*
 * Tracks whether the device's current tool has alerts and exposes a command that opens the
 * commit-tool overlay to show them. The constructor subscribes to ToolUpdateEvent and refreshes
 * once; each update naming the device's tool requests a throttled recomputation. Dispose stops the
 * throttler and unsubscribes.
 */
using System;
using System.Windows.Input;
using Common;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Events;

namespace ToolControlDevice
{
    public class DeviceStatusVM : NotifyPropertyChangedBase, IDisposable
    {
        private readonly IDeviceInfo mInfo;

        private readonly Func<bool> mCommandCanExecuteDelegate;

        /// <summary>
        /// Invoked before PropertyChanged whenever IsDeviceStatusAlerted actually changes value.
        /// </summary>
        private readonly Action mStatusChangedCallback;

        private Throttler mRefreshThrottler;

        private bool mIsDeviceStatusAlerted;

        public ICommand ShowDeviceAlertsCommand { get; }

        public bool IsDeviceStatusAlerted
        {
            get => mIsDeviceStatusAlerted;
            set
            {
                if (mIsDeviceStatusAlerted != value)
                {
                    mIsDeviceStatusAlerted = value;
                    mStatusChangedCallback?.Invoke();
                    OnPropertyChanged(nameof(IsDeviceStatusAlerted));
                }
            }
        }

        public DeviceStatusVM(IDeviceInfo info, Func<bool> commandCanExecuteDelegate,
            ConditionLocations conditionLocation, Action statusChangedCallback = null)
        {
            mInfo = info;
            mCommandCanExecuteDelegate = commandCanExecuteDelegate;
            mStatusChangedCallback = statusChangedCallback;
            // Handled on a background thread with a strong subscriber reference, so the view model
            // stays subscribed until Dispose unsubscribes it.
            mInfo.EventManager.GetEvent<ToolUpdateEvent>().Subscribe(OnToolUpdated, ThreadOption.BackgroundThread, true);
            ShowDeviceAlertsCommand = new AdvancedCommand(mInfo.ErrorHandlerFactory, conditionLocation)
            {
                ExecuteDelegate = _ => ShowDeviceAlertsCommandExecute(),
                CanExecuteDelegate = _ => commandCanExecuteDelegate(),
            };
            // Computes the initial alert state through the throttler.
            Refresh();
        }

        public void Dispose()
        {
            mRefreshThrottler?.Dispose();
            mRefreshThrottler = null;
            mInfo.EventManager.GetEvent<ToolUpdateEvent>().Unsubscribe(OnToolUpdated);
        }

        private void OnToolUpdated(System.Collections.Generic.List<int> updatedToolIds)
        {
            // A device with no tool maps to -1, so it refreshes only if -1 appears in the list.
            if (updatedToolIds.Contains(mInfo.Device.ToolId ?? -1))
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            // The throttler is created lazily on first use and runs the 2000 ms throttled alert
            // check.
            if (mRefreshThrottler == null)
            {
                // A device with no tool is never alerted.
                mRefreshThrottler = new Throttler(() => { IsDeviceStatusAlerted = mInfo.Device.ToolId.HasValue && DeviceStatusHelper.IsDeviceStatusAlerted(mInfo, mInfo.Device.ToolId.Value); }, 2000);
            }
            mRefreshThrottler.RequestAction();
        }

        private void ShowDeviceAlertsCommandExecute()
        {
            // Rechecks the can-execute delegate because Execute may be called without a prior
            // CanExecute check.
            if (mCommandCanExecuteDelegate())
            {
                new CommitToolOverlayVM(mInfo, mInfo.CurrentEmployee, mInfo.Device.ToolId, false, true, null).Launch();
            }
        }
    }
}

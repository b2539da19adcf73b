/*
 * Diagnostics screen for a locker lock that mirrors live door status and lets the user send an
 * unlock command. The constructor switches the device to diagnostics operating mode, and
 * OnFinished switches it back to normal. Between Activate and OnFinished the screen listens to
 * DoorStatusUpdated, which fills IsUnlocking, IsLocked and IsDoorClosed. Leaving needs user
 * confirmation unless the door is both closed and locked.
 */
using Common;
using System;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Diagnostics;
using System.Windows.Input;
using static ToolControlDevice.Events;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlOperations;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlGUI.Shared.SelectorButtons;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
    public class LockDiagnosticsVM : AbstractDiagnosticsVM
    {
        private readonly ILockerHAL mHal;
        private readonly Action<object> mCallback;
        private readonly IDeviceInfo mDeviceInfo;
        public LockDiagnosticsVM(IDeviceInfo info, ILockerHAL hal, Action<object> callback) : base($"{GUIStrings.Diagnostics}: {GUIStrings.Lock}", info)
        {
            mDeviceInfo = info;
            mHal = hal;
            mCallback = callback;
            // Published at construction, not at Activate, so the mode changes as soon as the view
            // model exists.
            mDeviceInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>()
                .Publish(DeviceOperatingModes.Diagnostics);
            
            SendUnlockCommand = new AdvancedCommand(base.Info.ErrorHandlerFactory, ConditionLocations.LockDiagnosticsVM, HandlerType.CommandController)
            {
                CanExecuteDelegate = x => !ProcessActive,
                ExecuteDelegate = x => SendUnlockCommandExecute()
            };
        }

        public override void Activate()
        {
            // With no door status interface nothing is subscribed and the status flags stay false.
            if (mHal?.DoorStatusInterface is not null)
            {
                mHal.DoorStatusInterface.DoorStatusUpdated += OnDoorStatusUpdated;
                // The request's result is only logged; the status itself arrives through
                // DoorStatusUpdated.
                mHal.DoorStatusInterface.DoorStatusRequest(OnDoorStatusRequestResult);
            }

            base.Activate();
        }

        private void OnDoorStatusRequestResult(CommandResults result)
        {
            Log.Write(result);
        }

        protected override void CancelCommandExecute()
        {
            // Before any status update both flags are false, so leaving at that point always asks
            // for confirmation.
            if (!IsDoorClosed || !IsLocked)
            {
                Log.Write("Door not secured, asking for confirmation to leave anyway");

                var vm = new DialogOverlayVM(GUIStrings.CabinetDoorNotSecured + " " + GUIStrings.ContinueAnywayPrompt, mDeviceInfo, OnUserCancelAnywayDialogResult, 0);
                vm.Launch();
            }
            else
            {
                base.CancelCommandExecute();
            }
        }
        
        private void OnUserCancelAnywayDialogResult(bool result)
        {
            Log.Write($"User input: {result}");
            if (result)
            {
                // Declining the dialog keeps the screen open; only a yes proceeds with the normal
                // cancel.
                base.CancelCommandExecute();
            }
        }

        protected override void OnFinished()
        {
            if (mHal?.DoorStatusInterface is not null)
            {
                // Pairs with the subscription in Activate so a finished screen no longer receives
                // status.
                mHal.DoorStatusInterface.DoorStatusUpdated -= OnDoorStatusUpdated;
            }
            
            mDeviceInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>()
                .Publish(DeviceOperatingModes.Normal);
            
            base.OnFinished();
            mCallback?.Invoke(null);
        }

        private void OnDoorStatusUpdated(DoorStatusData status)
        {
            // A null status is ignored and the previous values are kept.
            if (status != null)
            {
                IsUnlocking = status.UnlockingInProcess;
                IsLocked = status.IsLocked;
                IsDoorClosed = status.IsClosed;
                UpdateTestInfo();
            }
        }
        
        public bool UnlockCommandResult
        {
            get => mUnlockCommandResult;
            // Each setter raises PropertyChanged on every assignment, even when the value is
            // unchanged.
            set
            {
                mUnlockCommandResult = value;
                OnPropertyChanged(nameof(UnlockCommandResult));
            }
        }

        public bool IsUnlocking
        {
            get => mIsUnlocking;
            set
            {
                mIsUnlocking = value;
                OnPropertyChanged(nameof(IsUnlocking));
            }
        }
        public bool IsLocked
        {
            get => mIsLocked;
            set
            {
                mIsLocked = value;
                OnPropertyChanged(nameof(IsLocked));
            }
        }
        public bool IsDoorClosed
        {
            get => mIsDoorClosed;
            set
            {
                mIsDoorClosed = value;
                OnPropertyChanged(nameof(IsDoorClosed));
            }
        }

        public ICommand SendUnlockCommand { get; }

        private void SendUnlockCommandExecute()
        {
            // Setting ProcessActive makes the command's CanExecute false until the response
            // arrives, blocking repeated unlocks.
            ProcessActive = true;
            if (mHal?.DoorStatusInterface is not null)
            {
                mHal.DoorStatusInterface.UnlockDoor(OnDoorUnlockCommandResponse);
            }
            else
            {
                // Without a door interface the failure goes through the same handler, so
                // ProcessActive is still reset.
                OnDoorUnlockCommandResponse(CommandResults.Error);
            }
        }
        
        private void OnDoorUnlockCommandResponse(CommandResults result)
        {
            // Only CommandResults.Success counts; every other result shows as false.
            UnlockCommandResult = (result == CommandResults.Success);
            ProcessActive = false;
            UpdateTestInfo();
        }

        private bool mUnlockCommandResult;
        private bool mIsUnlocking;
        private bool mIsLocked;
        private bool mIsDoorClosed;
    }
}

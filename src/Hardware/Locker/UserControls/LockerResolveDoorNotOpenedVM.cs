/*
 * Overlay view model for a locker door that did not open, offering to unlock it again or to
 * cancel. While active, it watches the door state monitor: once the door is seen open, the overlay
 * finishes, the callback receives None and the hardware records an alternate-login opening.
 * Otherwise the lock sensor label is refreshed. Unlock runs a hardware LogIn whose result arrives
 * in OnLogInAttemptComplete. UnlockCommandInProcess gates both commands and prevents handling an
 * open door twice.
 */
using System;
using System.Windows.Input;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

using ToolControlGUI;
using ToolControlGUI.Shared;

namespace ToolControlDevice.Hardware.Locker.UserControls
{
	public class LockerResolveDoorNotOpenedVM : AbstractStandardDeviceOverlayVM
	{
		private readonly LockerHardware mHardwareInterface;
		private readonly Action<ConditionCodes> mCallback;
		private bool mUnlockCommandInProcess;
		public DoorStateMonitor TheDoorStateMonitor { get; }
		public LockerResolveDoorNotOpenedVM(IDeviceInfo deviceInfo, LockerHardware hardwareInterface, DoorStateMonitor doorStateMonitor, Action<ConditionCodes> callback)
			: base(GUIStrings.DoorNotOpened, deviceInfo, HelpMenuKey.None)
		{
			mCallback = callback;
			mHardwareInterface = hardwareInterface;
            TheDoorStateMonitor = doorStateMonitor;

            UnlockCommand = new AdvancedCommand(base.Info.ErrorHandlerFactory, ConditionLocations.LockerOverlayHardwareVM, HandlerType.CommandCanExecute)
			{
				CanExecuteDelegate = (x) => UnlockCommandCanExecute(),
				ExecuteDelegate = (x) => UnlockCommandExecute()
			};
		}
		public override void Activate()
		{
			base.AddPropertyChangeHandler(TheDoorStateMonitor, OnDoorStateMonitorPropertyChanged);
			// Run once directly so that a door already open at activation is handled at once and
			// the label starts filled in.
			OnDoorStateMonitorPropertyChanged();

			base.Activate();

			void OnDoorStateMonitorPropertyChanged()
			{
				// While an Unlock LogIn is pending, an open door is not handled here, and the
				// LogIn result finishes the overlay instead.
				if(!UnlockCommandInProcess && !TheDoorStateMonitor.IsClosed)
				{
					UnlockCommandInProcess = true;
					// Goes through the success path, so the monitor handler is removed and the
					// callback gets None before the hardware is told the door opened.
					OnLogInAttemptComplete(ConditionCodes.None);
					mHardwareInterface.MarkDoorOpenedAltLogin();
				}
				else
				{
                    LockSensorState = TheDoorStateMonitor.IsLocked ? GUIStrings.Locked : GUIStrings.Unlocked;
					ThreadHelper.RefreshCommandCanExecute();
				}
			}
		}
		protected override void OnFinished()
		{
			base.RemovePropertyChangeHandler(TheDoorStateMonitor);
			base.OnFinished();
		}

		protected override bool CancelCommandCanExecute()
		{
			// Example: a door that is closed but unlocked keeps Cancel disabled.
			return !UnlockCommandInProcess && TheDoorStateMonitor.IsLocked && TheDoorStateMonitor.IsClosed;
		}
		protected override void CancelCommandExecute()
		{
			base.CancelCommandExecute();
			mCallback?.Invoke(ConditionCodes.LockerNotOpened);
		}
        private string mLockSensorState = "";
        public string LockSensorState
        {
            get => mLockSensorState;
            set
            {
                mLockSensorState = value;
                OnPropertyChanged(nameof(LockSensorState));
            }
        }
        public ICommand UnlockCommand { get; }
		public bool UnlockCommandInProcess
		{
			get { return mUnlockCommandInProcess; }
			set
			{
				mUnlockCommandInProcess = value;
				OnPropertyChanged(nameof(UnlockCommandInProcess));
			}
		}
		private bool UnlockCommandCanExecute()
		{
			return !UnlockCommandInProcess;
		}
		private void UnlockCommandExecute()
		{
			UnlockCommandInProcess = true;
			mHardwareInterface.LogIn(OnLogInAttemptComplete);
		}
		private void OnLogInAttemptComplete(ConditionCodes result)
		{
			if(result == ConditionCodes.None)
			{
				// Removes the monitor handler before the callback runs.
				OnFinished();
				mCallback?.Invoke(ConditionCodes.None);
			}
			else
			{
				// A failed result clears the flag so that Unlock can be retried and Cancel is
				// re-evaluated.
				UnlockCommandInProcess = false;
				ThreadHelper.RefreshCommandCanExecute();
			}
		}
	}
}

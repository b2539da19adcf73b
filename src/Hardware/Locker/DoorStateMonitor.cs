using System;
using Common;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlDevice.StateManagers;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Locker
{
	/// <summary>
	/// The locker door as the small hardware monitor of the main screen shows it: closed or open,
	/// locked or unlocked, and whether the lock is energized. It follows the door status updates
	/// of the hardware layer once that is initialized; until then the door counts as closed and
	/// locked.
	/// </summary>
	public class DoorStateMonitor : NotifyPropertyChangedBase, IDisposable
	{
		private readonly IMediator mMediator;
		private IDoorStatusProvider mDoorStatusProvider;
		private bool mIsClosed = true;
		private bool mIsLocked = true;
		private bool mUnlockingInProcess;

		public DoorStateMonitor(IMediator mediator)
		{
			mMediator = mediator;
		}

		//-----------------------------------------------------------------------------------------
		/// <summary>Starts following the door of the hardware layer and asks it for the door's status.</summary>
		public void HardwareLayerInitialized(ILockerHAL hardwareLayer)
		{
			DetachProvider();
			mDoorStatusProvider = hardwareLayer?.DoorStatusInterface;
			if (mDoorStatusProvider == null)
			{
				Log.Write(Log.Type.Warning, "Door state monitor: no door status interface");
				return;
			}
			mDoorStatusProvider.DoorStatusUpdated += OnDoorStatusUpdated;
			mDoorStatusProvider.DoorStatusRequest(null);
		}

		//-----------------------------------------------------------------------------------------
		private void OnDoorStatusUpdated(DoorStatusData status)
		{
			if (status == null)
				return;
			IsClosed = status.IsClosed;
			IsLocked = status.IsLocked;
			UnlockingInProcess = status.UnlockingInProcess;
			OnPropertyChanged(nameof(DoorStateText));
		}

		//-----------------------------------------------------------------------------------------
		public bool IsClosed
		{
			get => mIsClosed;
			private set { if (mIsClosed != value) { mIsClosed = value; OnPropertyChanged(); } }
		}

		public bool IsLocked
		{
			get => mIsLocked;
			private set { if (mIsLocked != value) { mIsLocked = value; OnPropertyChanged(); } }
		}

		/// <summary>Whether the lock's solenoid is energized (an unlock is running).</summary>
		public bool UnlockingInProcess
		{
			get => mUnlockingInProcess;
			private set { if (mUnlockingInProcess != value) { mUnlockingInProcess = value; OnPropertyChanged(); } }
		}

		/// <summary>"Closed, Locked", "Open, Unlocked", …</summary>
		public string DoorStateText => $"{(IsClosed ? GUIStrings.Closed : GUIStrings.Open)}, {(IsLocked ? GUIStrings.Locked : GUIStrings.Unlocked)}";

		//-----------------------------------------------------------------------------------------
		private void DetachProvider()
		{
			if (mDoorStatusProvider != null)
			{
				mDoorStatusProvider.DoorStatusUpdated -= OnDoorStatusUpdated;
				mDoorStatusProvider = null;
			}
		}

		public void Dispose()
		{
			DetachProvider();
		}
	}
}

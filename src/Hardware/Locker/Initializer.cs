using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Locker
{
	/// <summary>
	/// Brings up the locker's hardware: the battery control board first (door, relay, batteries),
	/// then the ThingMagic reader. Both are tried even when the board fails, so every fault shows;
	/// one failure is reported as it is, two as MultipleInitFailure.
	/// </summary>
	public class Initializer : IHardwareInitializer
	{
		private readonly ILockerHAL mHal;
		private readonly WcfDeviceParameters mDeviceParameters;
		private readonly List<ConditionInfo> mFailures = new List<ConditionInfo>();
		private Action<ConditionInfo> mCallback;
		private IHardwareInitializer mCurrentInitializer;

		public event Action<string> StatusUpdated;

		public Initializer(ILockerHAL hal, WcfDeviceParameters deviceParameters)
		{
			mHal = hal;
			mDeviceParameters = deviceParameters;
		}

		//-----------------------------------------------------------------------------------------
		public void Start(Action<ConditionInfo> callback)
		{
			mCallback = callback;
			mFailures.Clear();
			var versionInfo = new FirmwareVersions();
			Log.Write(versionInfo.LogInfo());
			StartStep(new BatteryControlBoard.Initializer(mHal, versionInfo, mDeviceParameters.RechargeableHardwareConfig), OnControlBoardResult);
		}

		//-----------------------------------------------------------------------------------------
		private void StartStep(IHardwareInitializer initializer, Action<ConditionInfo> next)
		{
			mCurrentInitializer = initializer;
			mCurrentInitializer.StatusUpdated += OnStatusUpdated;
			mCurrentInitializer.Start(result =>
			{
				initializer.StatusUpdated -= OnStatusUpdated;
				next(result);
			});
		}

		private void OnStatusUpdated(string status)
		{
			StatusUpdated?.Invoke(status);
		}

		//-----------------------------------------------------------------------------------------
		private void OnControlBoardResult(ConditionInfo result)
		{
			RecordResult(result);
			StartStep(mHal.GetTagReaderInitializer(mDeviceParameters), OnTagReaderResult);
		}

		private void OnTagReaderResult(ConditionInfo result)
		{
			RecordResult(result);
			mCurrentInitializer = null;

			ConditionInfo overall;
			if (mFailures.Count == 0)
				overall = new ConditionInfo(ConditionCodes.Success, ConditionLocations.DeviceLockerHardware, null);
			else if (mFailures.Count == 1)
				overall = mFailures[0];
			else
				overall = new ConditionInfo(ConditionCodes.MultipleInitFailure, ConditionLocations.DeviceLockerHardware, string.Join("\n", mFailures.Select(f => f.DevInfo())));

			Log.Write(overall);
			mCallback?.Invoke(overall);
		}

		private void RecordResult(ConditionInfo result)
		{
			if (result == null || result.Condition != ConditionCodes.Success)
				mFailures.Add(result ?? new ConditionInfo(ConditionCodes.UnspecifiedError, ConditionLocations.DeviceLockerHardware, null));
		}
	}
}

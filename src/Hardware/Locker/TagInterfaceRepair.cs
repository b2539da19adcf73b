using System;
using Common;
using ToolControlDevice.OverlayControls;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Locker
{
	/// <summary>
	/// Recovers the locker's tag reader after a reader failure: the failed reader is closed and
	/// dropped from the hardware layer, then the layer's tag reader initializer runs behind the
	/// hardware initialization overlay. The callback tells whether the layer has a working reader
	/// again.
	/// </summary>
	public class TagInterfaceRepair
	{
		private readonly IDeviceInfo mInfo;
		private readonly ILockerHAL mHal;
		private readonly Action<bool> mCallback;

		public TagInterfaceRepair(IDeviceInfo info, ILockerHAL hal, Action<bool> callback)
		{
			mInfo = info;
			mHal = hal;
			mCallback = callback;
		}

		//-----------------------------------------------------------------------------------------
		public void Launch()
		{
			Log.Write(Log.Type.Warning, "Repairing tag reader interface");
			try
			{
				var failedReader = mHal.TagReaderInterface;
				mHal.TagReaderInterface = null;
				failedReader?.Dispose();
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}

			new HardwareInitializerOverlayVM(mHal.GetTagReaderInitializer(mInfo.DeviceParameters), OnRepairResult,
				$"{GUIStrings.RfidReader}: {GUIStrings.ResettingDevice}", mInfo.Device?.SerialNumber, mInfo).Launch();
		}

		//-----------------------------------------------------------------------------------------
		private void OnRepairResult(ConditionInfo result)
		{
			var repaired = result?.Condition == ConditionCodes.Success && mHal.TagReaderInterface != null;
			Log.Write(repaired ? Log.Type.Info : Log.Type.Error, $"Tag reader interface repair {(repaired ? "succeeded" : "failed")}: {result?.DevInfo()}");
			mCallback?.Invoke(repaired);
		}
	}
}

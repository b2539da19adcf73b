using System;
using System.Linq;
using System.IO.Ports;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlHardware.Communication.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlDevice.Hardware.BatteryStatus;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.BatteryControlBoard
{
	public class Initializer : IHardwareInitializer
	{
		private const string BATTERY_CONTROL_SERIAL_PORT = "COM2";   //Serial port from Toolbox Control Board back to Toolbox Computer
		private Action<ConditionInfo> mCallback;
		private HardwareInterface mHardwareInterface;
		private readonly ILockerHalBatteryControlBoard mLockerHAL;   //May be null
		private readonly IToolboxHalBatteryControlBoard mToolboxHAL;
		private readonly FirmwareVersions mFirmwareVersions;
		private readonly BatteryControlConfig mBatteryControlConfig;

		private BatteryControlBootloader mBootloader;

		public event Action<string> StatusUpdated;
		public Initializer(ILockerHalBatteryControlBoard hal, FirmwareVersions versionInfo, BatteryControlConfig batteryControlConfig) : this((IToolboxHalBatteryControlBoard)hal,versionInfo,batteryControlConfig)
		{
			mLockerHAL = hal;
		}
		public Initializer(IToolboxHalBatteryControlBoard hal, FirmwareVersions versionInfo, BatteryControlConfig batteryControlConfig)
		{
			mToolboxHAL = hal;
			mFirmwareVersions = versionInfo;
			mBatteryControlConfig = batteryControlConfig;
		}
		public void Start(Action<ConditionInfo> callback)
		{
			mCallback = callback;
			try
			{
				if (SerialPortIsAvailable())
				{
					mHardwareInterface = new HardwareInterface(BATTERY_CONTROL_SERIAL_PORT);
					mBootloader = new BatteryControlBootloader(mHardwareInterface, mFirmwareVersions);
					mBootloader.StatusUpdated += OnBootloaderStatusUpdated;
					mBootloader.Start(OnBootloaderResult);
				}
				else
					FinishProcess(new ConditionInfo(ConditionCodes.SerialPortNotAvailableException, ConditionLocations.BatteryControlHW, BATTERY_CONTROL_SERIAL_PORT));
			}
			catch (Exception ex)
			{
				Common.Log.Write(ex);
				FinishProcess(new ConditionInfo(ConditionCodes.InitializationFailed, ConditionLocations.BatteryControlHW, ex.Message));
			}
		}
		private void OnBootloaderStatusUpdated(string status)
		{
			StatusUpdated?.Invoke(LocalizedText.GUIStrings.BatteryControlBoard + ": " + status);
		}
		private void FinishProcess(ConditionInfo result)
		{
			if(result.Condition == ConditionCodes.Normal)
			{
				//Helpers also set the HALs Interface line... used by Toolbox GUI
				var hw = new BatteryControlHW(mHardwareInterface,mBatteryControlConfig);

				mToolboxHAL.BatteryStatusInterface = hw.BatteryStatusProvider;
				mToolboxHAL.SystemPowerControllerInterface = hw;
				if(mLockerHAL != null)
				{
					mLockerHAL.DoorStatusInterface = hw.DoorStatusProvider;
				}
			}
			else
				Common.Log.Write(Common.Log.Type.Error, result.DevInfo());
			mCallback?.Invoke(result);
			//Dispose of any hardware initialization objects created in this class
			if(mBootloader != null)
			{
				mBootloader.StatusUpdated -= OnBootloaderStatusUpdated;
				mBootloader.Dispose();
				mBootloader = null;
			}
		}
		private void OnBootloaderResult(ConditionInfo result)
		{
			Common.Log.Write(result);
			FinishProcess(result);
		}
		private bool SerialPortIsAvailable()
		{
			return (SerialPort.GetPortNames()).Contains(BATTERY_CONTROL_SERIAL_PORT);
		}
	}
}

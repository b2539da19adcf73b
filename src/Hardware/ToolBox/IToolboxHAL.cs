using ToolControlHardware.Communication.Commands;
using ToolControlDevice.Hardware.BatteryControlBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.LockBoard;
using ToolControlDevice.Hardware.LockBoard_PI;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlSystem.Wcf;
using System;
using System.Collections.Generic;

namespace ToolControlDevice.Hardware.Toolbox
{
	/// <summary>
	/// Defines a HAL that provides for access to resources that exist on all Toolboxes.
	/// </summary>
	public interface IToolboxHAL : IToolboxHalBatteryControlBoard, IHalLockBoard, IHalLockBoard_PI
	{
		string HwInfo { get; }
		bool SupportsSetSystemMode { get; set; }  // NOT SUPPORTED BY Lock Board Hardware - If not supported then all system mode transitions will just call the callback
		void SendSetSystemMode(SystemModes newMode, Action<CommandResults> callback);
		void SetSystemModeManaged(IDeviceChangeStateTransitionHelper helper);
		IStitchedImageSetProvider StitchedImageProvider { get; set; }
		IToolDetectionSummaryEventProvider ToolDetectEventProvider { get; set; }
		IEnumerable<IHardwarCommandExecutorWithErrorEvent> CameraSetInterface { get; set; }
		List<CameraCalibrationData> CameraCalibrationDataSet { get; set; }
		//This function will allow diagnostics to verify that the camera program is running (no need to request an actual image)
		//Depends on side effect of loading camera EEPROM with outstanding calibration work as seen in Initializer
		IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters, WcfConfig deviceConfig);
		void ShutoffCameras(Action<CommandResults> callback);
		void Shutdown(int removePowerSeconds, bool emergencyShutdown, Action<CommandResults> callback);
		void ResetBatteryStatusInterface(Action<ToolControlSystem.ConditionInfo> resultCallback);
	}
}

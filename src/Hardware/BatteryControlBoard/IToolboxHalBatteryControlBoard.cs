using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.BatteryStatus;

namespace ToolControlDevice.Hardware.BatteryControlBoard
{
	/// <summary>
	/// HAL API to connect the Battery Control Board Hardware to a Toolbox - Required by any Device that needs to access a Battery
	/// </summary>
	public interface IToolboxHalBatteryControlBoard
	{
		IHardwareCommandExecuter SystemPowerControllerInterface { get; set; }
		IBatteryStatusProvider BatteryStatusInterface { get; set; }
	}
}

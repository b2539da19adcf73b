using ToolControlDevice.Hardware.DoorStatus;

namespace ToolControlDevice.Hardware.BatteryControlBoard
{
	/// <summary>
	/// HAL API to connect the Battery Control Board Hardware to a Locker
	/// </summary>
	public interface ILockerHalBatteryControlBoard : IToolboxHalBatteryControlBoard
	{
		IDoorStatusProvider DoorStatusInterface { get; set; }
	}
}

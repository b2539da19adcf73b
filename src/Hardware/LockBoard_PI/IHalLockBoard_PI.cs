using ToolControlDevice.Hardware.BatteryControlBoard;
using ToolControlDevice.Hardware.LockBoard;

namespace ToolControlDevice.Hardware.LockBoard_PI
{
	/// <summary>
	/// Defines the Toolbox resources the PI lock board provides: besides the lock board's camera
	/// power, system mode, lock status and drawer events it is also the system power controller and
	/// the battery status source, so it takes the place of the battery control board.
	/// </summary>
	public interface IHalLockBoard_PI : IHalLockBoard, IToolboxHalBatteryControlBoard
	{
	}
}

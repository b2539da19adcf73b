using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.LockStatus;

namespace ToolControlDevice.Hardware.LockBoard
{
	/// <summary>
	/// Defines an interface that allows clients access to Toolbox LockBoard related resources.
	/// </summary>
	public interface IHalLockBoard
	{
		IHardwareCommandExecuter CameraPowerControllerInterface { get; set; }
		IHardwareCommandExecuter SetSystemModeInterface { get; set; }
		ILockStatusProvider LockStatusInterface { get; set; }
		IDrawerStateChangeEventProvider DrawerStateChangeProvider { get; set; }
	}
}

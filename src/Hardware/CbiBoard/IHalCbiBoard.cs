using ToolControlDevice.Hardware.Interfaces;

namespace ToolControlDevice.Hardware.CbiBoard
{
	public interface IHalCbiBoard
	{
		IHardwareCommandExecuter DoorControlInterface { get; set; }
	}
}

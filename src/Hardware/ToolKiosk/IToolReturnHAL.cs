using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.ToolKiosk.DropChute;
using ToolControlSystem.Wcf;
using System;

namespace ToolControlDevice.Hardware.ToolKiosk
{
	public interface IToolReturnHAL
	{
		IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters);
		IFxDoorStateChangeProvider DoorStateChangeInterface { get; set; }
		IHardwareCommandExecuter DoorControlInterface { get; set; }
		IDropChuteDoors DropChuteDoorInterface { get; set; }
		IDropChuteScanner DropChuteScannerInterface { get; set; }
		void Shutdown(Action<CommandResults> callback);
	}
}

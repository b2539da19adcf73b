using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
	public interface IHardwareMessageHandler
	{
		bool HardwareMessageHandler(HardwareCommands command, byte[] payload);
		bool ReportErrorStateHandler(ReportErrorStateErrors error);
	}
}

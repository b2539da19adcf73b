using ToolControlHardware.Communication.Commands;
using System;

namespace ToolControlDevice.Hardware.Interfaces
{
	/// <summary>
	/// Defines how a device interfaces with the external hardware, like the Control Board.
	/// </summary>
	public interface IHardwareInterface : IDisposable
	{
		//This event is broadcast when a packet has been received from the TCD
		event Action<HardwareCommands, byte[]>
																	MessageReceived;
		event Action<object, bool> ConnectionChangedEvent;  //True if connected
		void CommandSend(HardwareCommands command, byte[] data);
	}
}

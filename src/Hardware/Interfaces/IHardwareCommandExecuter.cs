using System;

namespace ToolControlDevice.Hardware.Interfaces
{
	/// <summary>
	/// Common interface for all hardware interfaces that provide for direct sending of specific hardware commands.
	/// </summary>
	public interface IHardwareCommandExecuter : IDisposable
	{
		void SendCommandToDevice(IHardwareCommandProvider provider);
		int DeviceId { get; }  //Idex of TCD responding, or proxy for equivalent
	}
}

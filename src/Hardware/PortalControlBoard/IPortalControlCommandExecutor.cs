using System;

namespace ToolControlDevice.Hardware.PortalControlBoard
{
	public interface IPortalControlCommandExecutor : IDisposable
	{
		void SendCommandToDevice(AbstractPortalControlCommand portalCommand);
	}
}

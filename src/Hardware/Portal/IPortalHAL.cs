using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.PortalControlBoard;
using ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader;
using ToolControlSystem.Wcf;
using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.Portal
{
	public interface IPortalHAL
	{
		IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters);
		IPortalControlCommandExecutor DoorControlInterface { get; set; }  
		ITagReader TagReaderInterface { get; set; }
		IPortalAndonController AndonInterface { get; set; }
		IPortalSwitchReadEventProvider SwitchReadInterface { get; set; }  
		INumPadInputEventProvider NumPadInputInterface { get; set; }
		ISecurityCameraProvider SecurityCameraInterface { get; set; }
		void Shutdown(Action<CommandResults> callback);
		bool BypassDualBadgeScannerCheck { get; }
	}
}

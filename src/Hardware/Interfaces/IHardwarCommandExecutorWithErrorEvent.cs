using ToolControlSystem;

namespace ToolControlDevice.Hardware.Interfaces
{

	//*** WARNING WARNING WARNING ***
	// This interface is a hack used to translate 1002/1060 Comm Error Events into a Toolbox 1002 Error
	// (The Toolbox GUI is responsible for any restart that occurs as a result of the error)

	// NOTE - THE FULL IMPLEMENTATION DOES NOT SUPPORT MULTIPLE SUBSCRIPTIONS TO THIS EVENT (The NON-checkerboard only code)
	// TO SUPPORT MULTIPLE SUBSCRIPTIONS A EVENT HANLDER HANDSHAKE MANDATED IN THE GUI... THIS WAS NOT COMPLETED DUE TO TEST RISK

	public interface IHardwarCommandExecutorWithErrorEvent : IHardwareCommandExecuter
	{
		event System.Action<ConditionInfo> HardwareErrorEvent; 
	}
}

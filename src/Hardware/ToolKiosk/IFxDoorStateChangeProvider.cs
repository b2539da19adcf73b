using System;

namespace ToolControlDevice.Hardware.ToolKiosk
{
	public interface IFxDoorStateChangeProvider
	{
		event Action<int,bool> DoorStateChangedEvent;  //ptr is Door#, bool true is open, false closed 
	}
}

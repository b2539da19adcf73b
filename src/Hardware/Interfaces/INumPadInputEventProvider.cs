using System;

namespace ToolControlDevice.Hardware.Interfaces
{
	public interface INumPadInputEventProvider
	{
		event Action<string> NumPadInputEvent;
	}
}

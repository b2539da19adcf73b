using System;

namespace ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader
{
	public interface IPortalAndonController : IDisposable
	{
		void SetAndonLightState(bool greenIsOn, bool redIsOn);
	}
}

using System;

namespace ToolControlDevice.Hardware.ToolKiosk.DropChute
{
	public interface IDropChuteScanner : IDisposable
	{
		void Init();
		bool ScanBarcode(Action<string> dataCallback, int timeout_ms = 3000);
		void ActivatePlacementGuide();
	}
}

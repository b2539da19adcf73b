using System;
using System.Threading;
using System.Threading.Tasks;

namespace ToolControlDevice.Hardware.ToolKiosk.DropChute
{
	/// <summary>
	/// Test scanner that returns BarcodeToScan after a delay, without real hardware.
	/// </summary>
	public class DropChuteScannerControllerMock : IDropChuteScanner
	{
		private bool mInitialized;

		public void Init()
		{
			mInitialized = true;
		}

		public void ActivatePlacementGuide()
		{

		}

		public string BarcodeToScan { get; set; }
		
		public bool ScanBarcode(Action<string> dataCallback, int timeout_ms)
		{
			if (mInitialized)
			{
				// A blank barcode waits the whole timeout; with timeout_ms 3000 a set barcode
				// arrives after 300 ms.
				Task.Run(() =>
				{
					// Sleeps the full timeout before returning barcode to test
					// the timeout handling code properly exits and timer is disposed
					if (String.IsNullOrWhiteSpace(BarcodeToScan))
						Thread.Sleep(timeout_ms);
					else
						Thread.Sleep(timeout_ms/10);
					
					dataCallback(BarcodeToScan);
				});
			}
			
			// Before Init no callback is ever made and false is returned.
			return mInitialized;
		}

		public void Dispose()
		{

		}
	}
}

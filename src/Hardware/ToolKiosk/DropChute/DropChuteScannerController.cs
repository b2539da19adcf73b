/*
 * Wraps the drop chute barcode scanner so that only one scan request is active at a time.
 * ScanBarcode stores the callback, starts a one-shot timeout timer and pulls the trigger. The
 * result arrives through OnBarcodeScanned, with data from the scanner or with null from the timer.
 * Init must run first, because the other methods use the scanner it creates.
 */
using System;
using Common;
using Common.Timers;
using ToolControlGUI.HardwareInterfaces.Zebra;

namespace ToolControlDevice.Hardware.ToolKiosk.DropChute
{
	public class DropChuteScannerController : IDropChuteScanner
	{
		private readonly object mScannerLockObject = new object();
		private Zebra mBarcodeScanner;
		private Action<string> mRequestedScanFeedback;
		private OneShotTimer mScanTimer;
		
		public void Init()
		{
			try
			{
				mBarcodeScanner = ScannerFactory.DropChuteScanner(OnBarcodeScanned);
			}
			catch (Exception)
			{
				Log.Write(Log.Type.Error, "Barcode scanner failed");
				throw;
			}
			
		}
	
		public void ActivatePlacementGuide()
		{
			lock (mScannerLockObject)
			{
				mBarcodeScanner.AimOn();
			}
		}

		
		/// <summary>
		/// Returns false without scanning while an earlier request is still waiting for its result.
		/// </summary>
		public bool ScanBarcode(Action<string> dataCallback, int timeout_ms)
		{
			lock (mScannerLockObject)
			{
				if (mRequestedScanFeedback == null)
				{
					mRequestedScanFeedback = dataCallback;
					mScanTimer = new OneShotTimer(OnScanTimerElapsed, timeout_ms);
					mScanTimer.Start();

					mBarcodeScanner.DevicePullTrigger();
					
					return true;
				}
			}
			return false;
		}
		
		private void OnScanTimerElapsed()
		{
			Log.Write("Barcode Scanner Timeout");
			
			// On timeout, the trigger is released and null is reported as the result.
			mBarcodeScanner.DeviceReleaseTrigger();
			
			OnBarcodeScanned(null);
		}

		private void OnBarcodeScanned(string data)
		{
			lock (mScannerLockObject)
			{
				mScanTimer?.Dispose();
				mScanTimer = null;
				
				Log.Write("Barcode Scanned: " + data);
				
				// Cleared before invoking so each request gets exactly one result, whether from a
				// read or the timeout.
				var feedback = mRequestedScanFeedback;
				mRequestedScanFeedback = null;
				feedback?.Invoke(data);
			}
		}


		public void Dispose()
		{
			// Clearing the pending callback means a read arriving after disposal reports to
			// nobody.
			lock (mScannerLockObject)
			{
				if (mScanTimer != null)
				{
					mScanTimer.Dispose();
					mScanTimer = null;
				}

				mRequestedScanFeedback = null; 
			}
			
			mBarcodeScanner?.Dispose();
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Common;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Locker;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.RfidReaders.ThingMagicReader
{
	/// <summary>
	/// Finds the locker's ThingMagic reader and makes it the locker's tag reader: each serial
	/// port but the control board's (COM2) is tried as "tmr:///COMn" until a reader answers; that
	/// reader gets the North American region, the default reader settings with the device's scan
	/// time, and becomes the layer's TagReaderInterface. With none found the interface stays null
	/// and the result is RfidReaderInitFailure.
	/// </summary>
	public class Initializer : IHardwareInitializer
	{
		public const string CONTROL_BOARD_SERIAL_PORT = "COM2";
		public const string URI_PREFIX = "tmr:///";

		private readonly ILockerHAL mHal;
		private readonly WcfDeviceParameters mDeviceParameters;
		private readonly Func<IEnumerable<string>> mReaderUris;

		public event Action<string> StatusUpdated;

		/// <summary>
		/// With no URIs given, the serial ports of the computer are tried.
		/// </summary>
		public Initializer(ILockerHAL hal, WcfDeviceParameters deviceParameters, Func<IEnumerable<string>> readerUris = null)
		{
			mHal = hal;
			mDeviceParameters = deviceParameters;
			mReaderUris = readerUris ?? SerialPortReaderUris;
		}

		//-----------------------------------------------------------------------------------------
		private static IEnumerable<string> SerialPortReaderUris()
		{
			return SerialPort.GetPortNames()
				.Where(p => !string.Equals(p, CONTROL_BOARD_SERIAL_PORT, StringComparison.OrdinalIgnoreCase))
				.OrderBy(p => p)
				.Select(p => URI_PREFIX + p);
		}

		//-----------------------------------------------------------------------------------------
		public void Start(Action<ConditionInfo> callback)
		{
			ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.DeviceLockerHardware, callback, () => callback?.Invoke(FindAndConfigureReader()));
		}

		//-----------------------------------------------------------------------------------------
		private ConditionInfo FindAndConfigureReader()
		{
			var uris = mReaderUris().ToList();
			foreach (var uri in uris)
			{
				StatusUpdated?.Invoke($"{LocalizedText.GUIStrings.RfidReader}: {uri}");
				var reader = new ThingMagicTagReader(uri);
				try
				{
					reader.Connect();
				}
				catch (Exception ex)
				{
					Log.Write($"No ThingMagic reader at {uri}: {ex.Message}");
					reader.Dispose();
					continue;
				}

				try
				{
					reader.ConfigureRegion();
					var settings = new RfidConfigSettings();
					if (mDeviceParameters != null && mDeviceParameters.RfidReadTimeMilliSecs > 0)
						settings.DefaultScanTimeMsecs = mDeviceParameters.RfidReadTimeMilliSecs;
					reader.SetConfiguration(ThingMagicReaderSettingsSerializer.SerializeToString(settings));
					Log.Write(reader.GetReaderInfo());
				}
				catch (Exception ex)
				{
					Log.Write(ex);
					reader.Dispose();
					return new ConditionInfo(ConditionCodes.UnspecifiedRfidReaderError, ConditionLocations.DeviceLockerHardware, $"{uri}: {ex.Message}");
				}

				mHal.TagReaderInterface = reader;
				return new ConditionInfo(ConditionCodes.Success, ConditionLocations.DeviceLockerHardware, null);
			}

			return new ConditionInfo(ConditionCodes.RfidReaderInitFailure, ConditionLocations.DeviceLockerHardware, $"No ThingMagic reader on {(uris.Count == 0 ? "any port" : string.Join(", ", uris))}");
		}
	}
}

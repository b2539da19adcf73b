using ToolControlDevice.Hardware.RfidReaders;
using System;

namespace ToolControlDevice.Hardware.Interfaces
{
	/// <summary>
	/// Describes an RFID tag reader interface.  This only supports UHF standard Rfid tag reading functions.
	/// </summary>
	public interface ITagReader : IDisposable
	{
		string Model { get; }
		RfidReadSet ReadTags(int millisecToRead);
		string GetReaderInfo();
		void ConfigureRegion();
		void SetConfiguration(string serializedConfigString);
		string GetConfigurationString();
		int MilliSecsToScan { get; set; }
		void SetGpOutput(int portNumber, bool state);
	}
}

using System;
using ToolControlHardware.Communication.Commands;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.Interfaces
{
	/// <summary>
	/// Used by IHardwareCommandExecuters to know if the response it received satisfies the request it
	/// is providing.
	/// </summary>
	public interface IHardwareCommandProvider
	{
		//Packet building for request send and response receive 
		HardwareCommands GetHardwareCommand();
		byte[] GetCommandPayload();
		bool ProcessResponse(byte[] responsePayload);

		void Finished();
		HardwareResponseCodes Response { get; }
		Action<CommandResults> ResultsCallback { get; set; }
		string DeviceID { get; set; }
		int TimeoutMillisecs { get; }
	}
}

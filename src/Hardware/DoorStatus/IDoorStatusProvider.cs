using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.DoorStatus
{
	/// <summary>
	/// Creates a document tracking system status for devices
	/// Provides a summary update mechanism to the device UI
	/// Provides control for Toolbox Door
	/// </summary>
	public interface IDoorStatusProvider
	{
		event Action<DoorStatusData> DoorStatusUpdated;
		void UnlockDoor(Action<CommandResults> callback);
		void DoorStatusRequest(Action<CommandResults> callback);  //Send repeating Door Status requests
	}
}

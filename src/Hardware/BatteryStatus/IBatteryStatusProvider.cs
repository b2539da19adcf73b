using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.BatteryStatus
{
	/// <summary>
	/// Creates a document tracking system status for devices
	/// Provides a summary update mechanism to the device UI
	/// Provides control for Toolbox Battery
	/// </summary>
	public interface IBatteryStatusProvider
	{
		event Action<BatteryControlStatus> BatteryStatusUpdated;
		void SetBatteryEjectMode(bool isEjectMode, Action<CommandResults> resultCallback);
		//Boards are bitflag flipped and protected inside of BatteryControlBoradHW (NOTE,LOTO does not support this)
		bool SupportsBatterySystemReset { get; }
	}
}

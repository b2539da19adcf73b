using ToolControlDevice.Hardware.BatteryControlBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem.Wcf;
using System;

namespace ToolControlDevice.Hardware.Locker
{
	public interface ILockerHAL : ILockerHalBatteryControlBoard
	{
		/// <summary>
		/// This is created in the device to use the Tag Reader outside of the UnlockDoor process
		/// </summary>
		ITagReader TagReaderInterface { get; set; }
		IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters);
		IHardwareInitializer GetTagReaderInitializer(WcfDeviceParameters deviceParameters);
		void Shutdown(int removePowerSeconds, bool emergencyShutdown, Action<CommandResults> callback);
	}
}

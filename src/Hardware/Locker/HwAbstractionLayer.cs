using System;
using Common;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.RfidReaders.ThingMagicReader;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Locker
{
	/// <summary>
	/// Hardware access for the RFID locker: the battery control board (COM2) gives the door lock
	/// and status, the power relay and the batteries; the ThingMagic reader gives the tag reads.
	/// Each initializer fills the interfaces it brings up, and shutdown disposes them and sets them
	/// to null, so every user must allow for any interface being null.
	/// </summary>
	public class HwAbstractionLayer : ILockerHAL
	{
		private Action<CommandResults> mShutdownCallback;

		public IDoorStatusProvider DoorStatusInterface { get; set; }
		public IHardwareCommandExecuter SystemPowerControllerInterface { get; set; }
		public IBatteryStatusProvider BatteryStatusInterface { get; set; }
		public ITagReader TagReaderInterface { get; set; }

		//-----------------------------------------------------------------------------------------
		public IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters)
		{
			return new Initializer(this, deviceParameters);
		}

		//-----------------------------------------------------------------------------------------
		/// <summary>Brings up the tag reader alone (after a reader failure).</summary>
		public IHardwareInitializer GetTagReaderInitializer(WcfDeviceParameters deviceParameters)
		{
			return new RfidReaders.ThingMagicReader.Initializer(this, deviceParameters);
		}

		//-----------------------------------------------------------------------------------------
		/// <summary>
		/// Closes the reader, then, with a positive time and a power controller, tells the board to
		/// remove power after that many seconds; the board's hardware is released once it answers
		/// (or at once without one). The callback gets the power-off result, else Success.
		/// </summary>
		public void Shutdown(int removePowerSeconds, bool emergencyShutdown, Action<CommandResults> callback)
		{
			mShutdownCallback = callback;

			if (TagReaderInterface != null)
			{
				TagReaderInterface.Dispose();
				TagReaderInterface = null;
			}

			if (removePowerSeconds > 0 && SystemPowerControllerInterface != null)
			{
				Log.Write($"{(emergencyShutdown ? "Emergency shutdown: t" : "T")}elling system power controller to remove power in {removePowerSeconds} seconds");
				SystemPowerControllerInterface.SendCommandToDevice(new PowerOffCommand(removePowerSeconds, FinishShutdown));
			}
			else
			{
				FinishShutdown(CommandResults.Success);
			}
		}

		//-----------------------------------------------------------------------------------------
		private void FinishShutdown(CommandResults result)
		{
			if (SystemPowerControllerInterface != null)
			{
				SystemPowerControllerInterface.Dispose();
				SystemPowerControllerInterface = null;
			}
			DoorStatusInterface = null;
			BatteryStatusInterface = null;

			var callback = mShutdownCallback;
			mShutdownCallback = null;
			callback?.Invoke(result);
		}
	}
}

namespace ToolControlDevice.Hardware.LockBoard
{
	// LockBoard product firmware defined health codes.
	public enum LockBoardHealthCodes
	{
		Reserved = 0,
		FirmwareVersion = 1,
		EthernetMonitor = 17,
		CmosVoltageMonitor = 18,
		Camera5VMonitor = 19,
		Lock5VMonitor = 20,
		LockCurrentMonitor = 21,
		AccelerometerX = 22,
		AccelerometerY = 23,
		Temperature = 24,
	}
}

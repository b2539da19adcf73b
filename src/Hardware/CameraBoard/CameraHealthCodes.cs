namespace ToolControlDevice.Hardware.CameraBoard
{
	/// Camera Script defined health codes
	public enum CameraHealthCodes
	{
		Reserved = 0,
		FirmwareVersion = 1,
		SerialNumberLSB = 2,
		SerialNumberMSB = 3,
		BoardVersion = 4,
		C3_3VMonitor = 16,
		C1_8VMonitor = 17,
		C1_2VMonitor = 18,
		CameraVDDMonitor = 19,
		CameraVAAMonitor = 20,
		CameraVCCTOMonitor = 21,
		C3_3VCurrentMonitorHigh = 22,
		C1_2VDSPMonitor = 23,
		Temperature = 24,
		CameraStatusLow = 32,
		CameraStatusHigh = 33,
		DrawerTrainingStatus = 34,
		SyncTestFlags = 35,
		OptionEnableFlags = 36,
		DrawerOpenSpeed = 48,
		DrawerCloseSpeed = 49,
	}
}

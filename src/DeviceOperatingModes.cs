namespace ToolControlDevice
{
	public enum DeviceOperatingModes
	{
		Normal,
		DrawerTraining,
		Calibration,
		Audit,
		Configuration,
		Diagnostics,
		ServiceConnectionDiagnostics
	}
}

namespace ToolControlDevice.Hardware.ToolKiosk.Configuration
{
	public enum SelectableComponents  // Keep in sync with Device DB
	{
		Door6,
		Door12,
		Door18,
		Door24,
		Other6,
		Other12,
		Other18,
		Other24,
		DropChute,
		DropChuteRetrieve,
		Frame
	}
}

namespace ToolControlDevice.Hardware.ToolBox
{
	public enum ToolboxHALMockLockBehaviors
	{
		Normal,
		ForceLocked,
		ForceUnlocked
	}
}

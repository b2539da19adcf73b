namespace ToolControlDevice.Hardware.CommandsDralaNix
{
	//Communications Protocal State Information
	public enum LedStatesDralaNix
	{
		NoChange = 0,
		Off = 1,
		GreenSolid = 2,
		RedSolid = 3,
		AmberSolid = 4,
		GreenFastBlink = 5,
		RedFastBlink = 6,
		AmberFastBlink = 7,
		GreenSlowBlink = 8,
		RedSlowBlink = 9,
		AmberSlowBlink = 10
	}
}

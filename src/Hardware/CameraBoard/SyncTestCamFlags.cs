using System;

namespace ToolControlDevice.Hardware.CameraBoard
{
	[Flags]
	public enum SyncTestCamFlags
	{
		CabooseToMaster = 0x01,
		Cam1ToCam2 = 0x02,
		Cam2ToCam3 = 0x04,
		Cam3ToCam4 = 0x08,
		Cam4ToCam5 = 0x10,
		Cam5ToCam6 = 0x20
	}
}

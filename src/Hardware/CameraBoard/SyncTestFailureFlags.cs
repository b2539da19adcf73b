using System;

namespace ToolControlDevice.Hardware.CameraBoard
{
	[Flags]
	public enum SyncTestFailureFlags
	{
		None = 0x0000,

		LowCabooseToMaster = 0x0001,
		LowCam1ToCam2 = 0x0002,
		LowCam2ToCam3 = 0x0004,
		LowCam3ToCam4 = 0x0008,
		LowCam4ToCam5 = 0x0010,
		LowCam5ToCam6 = 0x0020,

		HiCabooseToMaster = 0x0100,
		HiCam1ToCam2 = 0x0200,
		HiCam2ToCam3 = 0x0400,
		HiCam3ToCam4 = 0x0800,
		HiCam4ToCam5 = 0x1000,
		HiCam5ToCam6 = 0x2000
	}
}

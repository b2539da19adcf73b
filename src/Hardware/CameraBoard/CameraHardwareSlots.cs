namespace ToolControlDevice.Hardware.CameraBoard
{
	//A Toolbox can have 0-6 cameras (technically the CAMERA_INFO_RECORD supports 10 cameras)
	//To support efc identification of cameras, each camera is set with a unique part number. This serves as the camera "serial number" 
	//The camera board part numbers are encoded into EEPROM as an autoincrement of "A1" and are used to save the per-camera calibration data when cameras are removed
	//or replaced.

	//This enumeration provides clean identification of camera slots by type and serial module number
	public enum CameraHardwareSlots
	{
		Unconfigured,   //Camera config was not known at time of Hardware Calibration
		Master,         //Device Camera 1
		Slave1,		    //Device Camera 2
		Slave2,         //Device Camera 3
		Slave3,         //Device Camera 4
		Slave4,         //Device Camera 5
		Caboose         //Device Camera 6
	}
}

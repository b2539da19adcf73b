namespace ToolControlDevice.Hardware.CameraBoard
{
	//Device Mode Resolution Settings
	public enum ImageResolutionSettings
	{
		FullResolution = 0,  //Default mode for Drawer Training
		HalfResolution = 1  //Default mode for normal/audit operation
	}
}

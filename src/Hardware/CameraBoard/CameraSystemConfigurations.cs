namespace ToolControlDevice.Hardware.CameraBoard
{
	/// <summary>
	/// Enumerates the camera system configurations by mapping configuration number to system configuration.
	/// </summary>
	public enum CameraSystemConfigurations
	{
		UnconfiguredSystem = 0,
		SixCameraSystem = 2,
		FourCameraSystem = 1,
	}
}

using System;
using System.Windows.Media.Imaging;

namespace ToolControlDevice.Hardware.Interfaces
{
	public interface ISecurityCameraProvider
	{
		event Action DebugImageUpdatedEvent; 
		bool DebugImageOutEnabled { get; set; }
		BitmapSource DebugImage { get; }
		int ActiveCameraCount { get; }
		void SetImageReadyCallback(Action<BitmapSource> imageReadyCallback);
	}
}

using System;
using System.Collections.Generic;
using ToolControlDevice.Hardware.CameraBoard;

namespace ToolControlDevice.Hardware.Interfaces
{
	public interface IStitchedImageSetProvider : IDisposable
	{
		event Action<IEnumerable<DrawerImageData>> ImageSetCompleted;
	}
}

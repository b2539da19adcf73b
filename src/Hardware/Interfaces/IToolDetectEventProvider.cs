using ToolControlDevice.Hardware.CameraBoard;
using System;

namespace ToolControlDevice.Hardware.Interfaces
{
	public interface IToolDetectEventProvider  // Tool Detect/Person Detect Feedback
	{
		event Action<int,ToolDetectionRoiData> ToolDetectionReceivedEvent;
		event Action<int,TagDetectionRoiData> TagDetectionReceivedEvent;
	}
}

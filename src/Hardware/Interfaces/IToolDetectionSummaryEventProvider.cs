using ToolControlDevice.Hardware.CameraBoard;
using System;

namespace ToolControlDevice.Hardware.Interfaces
{
	public interface IToolDetectionSummaryEventProvider : IDisposable
	{
		event Action<ToolDetectionSummaryData> ToolDetectionSummaryEvent;
	}
}

using ToolControlSystem;
using System;

namespace ToolControlDevice.Hardware.ToolKiosk.DropChute
{
	public interface IDropChuteDoors : IDisposable
	{
		void OpenChute(Action<ConditionInfo> finishedCallback);
		void CloseChute(Action<ConditionInfo> finishedCallback);
	}
}

using ToolControlSystem;
using System;

namespace ToolControlDevice.Hardware.Interfaces
{
	public interface IHardwareInitializer
	{
		event Action<string> StatusUpdated;
		void Start(Action<ConditionInfo> callback);
	}
}

using System;

namespace ToolControlDevice.Hardware.DrawerState
{
	/// <summary>
	/// Provides a status event during auditing, and the status management required for Tool Return
	/// </summary>
	public interface IDrawerStateChangeEventProvider
	{
		event Action<DrawerStateChangeData> DrawerStateChangedEvent; 
		DrawerStateChangeData DrawerStateStatus { get; }
	}
}

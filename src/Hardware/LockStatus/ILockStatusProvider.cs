using System;

namespace ToolControlDevice.Hardware.LockStatus
{
	/// <summary>
	/// Provides locker lock state tracking and control along with drawer event control.
	/// </summary>
	public interface ILockStatusProvider
	{
		event Action<bool> UnexpectedIsLockedStatusChange;
		bool WasUnlockedAtStartupSticky { get; set; }
	}
}

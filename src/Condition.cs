using System;

namespace ToolControlDevice
{
	[Flags]
	public enum Condition
	{
		AllGood,
		ToolIssued = 1,			//This should never happen as the Locker should force a return of the tool
		ToolAlert = 2,
		DeviceAlert = 4,
		UserLoggedIn = 8
	}
}

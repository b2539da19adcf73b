using ToolControlDevice.Login;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlSystem.Wcf;
using System.Collections.Generic;

namespace ToolControlDevice
{
	/// <summary>
	/// Defines data that needs to be displayed on the main screen on the Toolbox device, and knows how to update it.
	/// </summary>
	public interface IDeviceInfo : IDisplayManagerInfo
	{
		//Read only ----------------------------------------------
		WcfDevice Device { get; }
		WcfEmployee SessionEmployee { get; }
		WcfEmployee ContactEmployee { get; }
		WcfLocation DeviceLocation { get; }
		WcfConfig DeviceConfig { get; }
		DeviceConfigOverrideFileSettings ConfigOverrides { get; }
		WcfDeviceParameters DeviceParameters { get; }

		//Methods used to update the info prior to onscreen refresh ------------------------------
		void UpdateCurrentLocation(WcfLocation location = null);

		//Database access helper functions -------------------------------
		WcfEventLog SaveEventLogToDatabase(WcfEventLog log);
		List<WcfEventLog> SaveEventLogsToDatabase(List<WcfEventLog> logs);

		//Runtime control settings
		void SetSelectedLanguage(ToolControlSystem.Enums.Languages? language);

		IStateManager HardwareLayer { get; }
		IReadOnlyList<bool> CurrentEmployeePermissionsAtDevice { get; }
		bool SupportsDbAccess { get; }
		ILogInScanManager ScanManager { get; }
	}
}

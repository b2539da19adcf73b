using ToolControlDevice.Hardware.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Interfaces
{
	//This interface is used by the Main Device HAL to provide Login/Logout operations
	//It is implemented by all device types to manage the logic and user experience for setting up or tearing down a device state
	public interface IMainHwInterface
	{
		//Functional
		string HwInfo { get; }
		bool SupportsLogin { get; }
		bool SupportsLogout { get; }
		void LogIn(System.Action<ConditionCodes> resultCallback);
		void LogOut(bool useLowPowerMode, bool wasLoggedInWithErrorState, object hardwareMonitor, System.Action<CommandResults,object> resultCallback, bool suppressAlertWarning = false);
		void Initialize(System.Action<ConditionInfo> resultCallback);
		void Shutdown(bool removePower, bool emergencyShutdown, System.Action<CommandResults> callback);  //HW Monitor inside of MainHW
		void SetBatteryEjectMode(bool isEjectMode, System.Action<ConditionCodes> resultCallback);
		void SecureHardware(System.Action<ConditionCodes> resultCallback);
		//Diagnostics/configuration content providers
		System.Action TroubleshootingMenuProvider { get; }
		System.Action SystemChangesMenuProvider { get; }
		bool IsSimulator { get; }
		ConditionInfo InitializeResult { get; }
	}
}

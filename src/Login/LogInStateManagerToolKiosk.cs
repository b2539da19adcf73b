using System;
using System.Linq;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Locations;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Login
{
    /// <summary>
    /// Kiosk login passes the lockout, biometric and work location steps without any checks. It
    /// takes the employee from the pending kiosk login.
    /// </summary>
    public class LogInStateManagerToolKiosk: AbstractLogInStateManager
    {
		private WcfDropOffDeviceLogInInfo mLogInInfo;

		#region Constructor & Initialization
		public LogInStateManagerToolKiosk(IDeviceInfo info, IMainHwInterface hw) : base(info, hw)
        {
        }

		/// <summary>
		/// Start the driver login process from the ToolKiosk data
		/// </summary>
		public void StartLogIn(WcfDropOffDeviceLogInInfo pendingLogIn, Action<LogInCompleteData> callback)
		{
			// The pending login info is kept in mLogInInfo. Only its employee is copied into the
			// login data.
			mLogInInfo = pendingLogIn;
			StartLogIn(new LogInCompleteData { Employee = pendingLogIn.Employee }, 0, callback);
		}
		#endregion
		#region Login Check Overrides
		protected override void IssuedToolLockOutCheck()
		{
			//The driver login process is always routed through a maintenance.
			AdvanceLogInProcess(ConditionCodes.Success);
		}

		protected override void BiometricCheck()
		{
			//The driver login process is currently aligned to use credential login instead of biometrics.
			AdvanceLogInProcess(ConditionCodes.Success);
		}

		protected override string GetBannerText()
		{
			// Reads the banner from the cached device parameters without a database query. Returns
			// null if either level is missing.
			return mInfo.DeviceParameters?.ServiceParameters?.DeviceBanner;
		}

		protected override void WorkLocationCheck()
		{
			//The driver login process is always routed through a maintenance.
			AdvanceLogInProcess(ConditionCodes.Success);
		}
		#endregion
	}
}

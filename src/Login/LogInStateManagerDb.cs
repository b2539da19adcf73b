/*
 * Runs the database-backed steps of a device login: the issued-tool lockout check, a biometric
 * permission gate, the banner lookup and work-location selection. Each step ends by calling
 * AdvanceLogInProcess with a condition code, either directly or later from a view or manager
 * callback. The lockout check reads the local database first, then the device's offline status,
 * and then runs a remote sync query. An offline device or a failed query goes to
 * ProcessOfflineState, which allows or denies access according to the configured lockout mode.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlGUI;
using ToolControlGUI.Locations;
using ToolControlGUI.ServiceInterface;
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
    public class LogInStateManagerDb: AbstractLogInStateManager
    {
        #region Constructor & Initialization

        public LogInStateManagerDb(IDeviceInfo info, IMainHwInterface hw) : base(info, hw)
        {
        }
        #endregion

        #region Log in process overrides

        protected override void IssuedToolLockOutCheck()
        {
            // Lockout applies only at tool-crib locations, when the mode is not Off, and to
            // employees without the delegation permission; in every other case the check passes at
            // once.
            if (mInfo.DeviceLocation.LocationType != LocationTypes.ToolCrib || mInfo.DeviceConfig.IssuedToolLockOut == IssuedToolLockOutMode.Off || mLoginPermissions[(int)Permissions.O_IssuedToolLockOutDelegation])
               {
				AdvanceLogInProcess(ConditionCodes.Success);
				return;
			}

			List<WcfToolDisplay> issuedTools = new List<WcfToolDisplay>
			{

			};
			using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
			{
				connection.Open();
				WcfToolDisplayGetter display = new WcfToolDisplayGetter(connection, mInfo.UserDefinedFieldCache);
				issuedTools = display.FilterByIssuedToEmployee(mLogInData.Employee.Id);
			}
			// If the local database already lists any tool issued to this employee, the login
			// passes without the remote query.
			if (issuedTools.Count > 0)
			{
				AdvanceLogInProcess(ConditionCodes.Success);
				return;
			}

			// An offline device skips the remote query. It is judged by the lockout mode and
			// reported as an endpoint connection failure.
			if (DeviceStatusHelper.HasStatus(mInfo, mInfo.Device.ToolId.Value, ToolStatuses.Offline))
			{
				ProcessOfflineState(ConditionCodes.ServerEndpointConnectionFailure);
				return;
			}

			List<WcfToolDisplay> toolsOut = new List<WcfToolDisplay>();
            // No query failure escapes this method: a ToolControlException keeps its own condition
            // code, any other exception becomes GeneralError, and both go to the offline handling.
            try
            {
                toolsOut = new DbSyncer(mInfo).StreamWcfToolDisplay_IssuedToolLockOut(mLogInData.Employee.Id);
            }
            catch (ToolControlException ex)
            {
                Common.Log.Write(ex);
                ProcessOfflineState(ex.Condition.Condition);
                return;
            }
            catch (Exception ex)
            {
                Common.Log.Write(ex);
                ProcessOfflineState(ConditionCodes.GeneralError);
                return;
            }

            if (toolsOut.Count == 0)
			{
				AdvanceLogInProcess(ConditionCodes.Success);
				return;
			}

			Common.Log.Write(string.Format("Employee {0} ({1}) denied access due to issued tools from another device", mLogInData.Employee.Id.ToString(), mLogInData.Employee.DisplayName));

            mInfo.SaveEventLogToDatabase(AccessLogBuilder.AccessDeniedIssuedToolLockOut(mInfo.EventInfo, mLogInData.Employee.Id, additionalInformation: GUIStrings.IssuedToolLockOut));

			mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.ToolsOut));
			// The login stays pending until the operator dismisses the list. OnCancelAcknowledged
			// then ends it as Cancelled.
			new ToolListInformationVM(mInfo, GUIStrings.AccessDeniedToolsOut, toolsOut, OnCancelAcknowledged, 15).Launch(); //Don't show "Continue" button.
		}

		private void ProcessOfflineState(ConditionCodes conditionCode)
		{
			// In Normal mode the employee is let in when issued tools cannot be checked; any other
			// mode denies access.
			if (mInfo.DeviceConfig.IssuedToolLockOut == IssuedToolLockOutMode.Normal)
			{
				Common.Log.Write(string.Format("Employee {0} ({1}) allowed access due to device being offline and issuedToolLockOut mode being normal", mLogInData.Employee.Id.ToString(), mLogInData.Employee.DisplayName));
                AdvanceLogInProcess(ConditionCodes.Success);
				return;
			}

			// The event log records the incoming condition code only as a number. The login itself
			// is advanced with ServerEndpointConnectionFailure, whatever code was passed in.
			mInfo.SaveEventLogToDatabase(AccessLogBuilder.AccessDeniedIssuedToolLockOut(mInfo.EventInfo, mLogInData.Employee.Id, additionalInformation: string.Format("{0} ({1})", GUIStrings.DevicesOffline, (int)conditionCode)));

			mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Warning, string.Format("{0}. {1}", SoundFiles.ServerEndpointConnectionFailure, GUIStrings.DevicesOffline)));

			AdvanceLogInProcess(ConditionCodes.ServerEndpointConnectionFailure);

			Common.Log.Write(string.Format("Employee {0} ({1}) denied access due to service error attempting to check for issued tools", mLogInData.Employee.Id.ToString(), mLogInData.Employee.DisplayName));
		}

		private void OnCancelAcknowledged()
		{
			AdvanceLogInProcess(ConditionCodes.Cancelled);
		}

		//***  Example code for access level authentication after issued tool lockout check has passed.
		protected override void BiometricCheck()
		{
		    // Without the biometric permission the login is cancelled with a warning sound. With
		    // it, the step passes without any biometric capture.
		    if (! mLoginPermissions[(int)Permissions.O_BiometricAccess])
            {
                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.Warning, "Biometrics is not implemented"));
                AdvanceLogInProcess(ConditionCodes.Cancelled);
				return;
			}

			AdvanceLogInProcess(ConditionCodes.Success);
		}

		private void OnBiometricResponse()
		{
			
		}
        #endregion

		protected override string GetBannerText()
		{
			//Get Banner Text from server
			WcfServiceParameters serviceParameters;
			using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
			{
				connection.Open();
				serviceParameters = new ToolControlDatabase.Update.ServiceParametersDb(connection).GetServiceParameters();
			}
			// Returns null when GetServiceParameters returns null.
			return serviceParameters?.DeviceBanner;
		}

		protected override void WorkLocationCheck()
		{
			// This step does not advance the login itself; the manager reports back through
			// OnWorkLocationSelectResponse, and the login waits until then.
			new WorkLocationSelectManager(mInfo, mInfo.DeviceLocation.Id, mLogInData.Employee, mInfo.EventInfo.DeviceParentLocationId, OnWorkLocationSelectResponse, true, 15);
		}

		private void OnWorkLocationSelectResponse(WcfEmployee employee, int? workLocationParentId, WcfLocation workLocation, WcfLocationGeneric locationGeneric, string workOrder)
		{
			// A null employee means the selection was abandoned, so the login is cancelled and
			// none of the selected values are stored.
			if (employee != null)
			{
				mLogInData.WorkLocation = workLocation;
				mLogInData.LocationGeneric = locationGeneric;
				mLogInData.WorkOrder = workOrder;
				mLogInData.WorkLocationParentId = workLocationParentId;
				AdvanceLogInProcess(ConditionCodes.Success);
			}
			else
			{
				AdvanceLogInProcess(ConditionCodes.Cancelled);
			}
		}
	}
}

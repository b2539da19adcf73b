using System;
using System.Data.Common;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>Checks that ask the service (or, without it, the display's database) about the user.</summary>
    public static class ServiceHelper
    {
        /// <summary>How long the administrator has to scan a badge.</summary>
        public const int ADMIN_SCAN_TIMEOUT_MILLISECONDS = 30000;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Asks for an administrator's badge and checks it: through the service's log-in when the
        /// display is connected, else against the display's own database at its current location.
        /// An employee with the Administrator permission runs <paramref name="onSuccess"/>; anything
        /// else (cancel or timeout: LogInOutCancelled, an unknown badge or missing permission:
        /// NoPermission, no service and no database: ServiceUnavailable, or the failure's own
        /// condition) gives <paramref name="onFailure"/> the condition code.
        /// </summary>
        public static void AdminLoginCheck(IDisplayManagerInfo info, ConditionLocations location, Action onSuccess, Action<ConditionCodes> onFailure = null)
        {
            new UserScanRequestVM(GUIStrings.ScanBadgeForAccess, badge =>
            {
                ThreadHelper.BackgroundTaskWithDisplayHandler(location, info, () =>
                {
                    ConditionCodes result = badge == null ? ConditionCodes.LogInOutCancelled : CheckAdministrator(info, location, badge);
                    Log.Write($"Administrator check at {location}: {result}");
                    if (result == ConditionCodes.Login_Success)
                    {
                        onSuccess?.Invoke();
                    }
                    else
                    {
                        onFailure?.Invoke(result);
                    }
                });
            }, info, ADMIN_SCAN_TIMEOUT_MILLISECONDS).Launch();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Login_Success when the badge is an administrator's, else why not.</summary>
        public static ConditionCodes CheckAdministrator(IDisplayManagerInfo info, ConditionLocations location, string badge)
        {
            try
            {
                if (info.ServiceInterface != null)
                {
                    WcfDropOffDeviceLogInInfo logIn = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => info.ServiceInterface.LogIn(0, badge, null));
                    bool[] permissions = logIn?.Permissions;
                    return logIn?.Employee != null && permissions != null && permissions.Length > (int)Permissions.Administrator && permissions[(int)Permissions.Administrator]
                        ? ConditionCodes.Login_Success
                        : ConditionCodes.NoPermission;
                }
                if (info.DbConnectionString != null && info.CurrentLocation != null)
                {
                    using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
                    {
                        connection.Open();
                        WcfEmployee employee = new EmployeeDb(connection).GetByBadge(badge);
                        return employee != null && new ProfileDb(connection).GetEmployeeCombinedPermissions(employee.Id, info.CurrentLocation.Id)[(int)Permissions.Administrator]
                            ? ConditionCodes.Login_Success
                            : ConditionCodes.NoPermission;
                    }
                }
                return ConditionCodes.ServiceUnavailable;
            }
            catch (Exception ex)
            {
                ConditionInfo condition = ServiceOperationWrapper.GetCondition(location, ex);
                Log.Write(Log.Type.Error, $"Administrator check at {location} failed: {condition.LogInfo()}\n{ex}");
                return condition.Condition;
            }
        }
    }
}

/*
 * Decides whether a scanned badge or keypad value may log in to the device, either by looking it
 * up in the local database or by asking a remote service. Each checker overrides CheckLogInRequest
 * from the abstract base. On success it hands off to BroadcastLogInEvent; on failure it writes a
 * log line and requests the bad-buzz sound. The portal variant reuses the database check but sends
 * door badge reader scans to a front-door unlock request instead of logging in. The service
 * variant runs its call behind a please-wait view and treats a missing interface, a null result or
 * a null employee as a rejection.
 */
using System;
using System.Linq;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Login
{
    /// <summary>
    /// Checks against the database reached through mInfo.DbConnectionString, using the scan value
    /// as the badge to match.
    /// </summary>
    public class LogInPermissionCheckerDb : AbstractLogInPermissionChecker
    {
        public LogInPermissionCheckerDb(IDeviceInfo info, LogInScanRouteRequest initialBlockingRequest = null) : base(info, initialBlockingRequest)
        {
        }

        protected override void CheckLogInRequest(UserScanData request)
        {
            // The using block disposes the connection on every path, including the early return
            // for an unknown badge.
            using (var dbConn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                dbConn.Open();
                var employee = new EmployeeDb(dbConn).GetByBadge(request.ScanValue);
                if (employee == null)
                {
                    Log.Write(string.Format("Badge {0} from {1} did not match any employee",
                        request.ScanValue, request.ScanSource));
                    // An unknown badge is logged with no employee id, and the raw scan value is
                    // recorded only when it did not come from the keypad.
                    mInfo.SaveEventLogToDatabase(AccessLogBuilder.UnlockedFailedUnauthorizedUser(mInfo.EventInfo, null,
                        request.ScanSource.GetDataIdValueForScanSource(mInfo.GuiType),
                        request.ScanSource == UserScanSources.Keypad ? null : request.ScanValue));
                    mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.BadBuzz, null));
                    return;
                }
                // The combined permissions for this employee at this device's location are indexed
                // by Permissions value, and only UnlockDevice decides the result. Unlike the
                // unknown-badge case, the failure event here records the employee id and leaves
                // out the scan value.
                if (!new ProfileDb(dbConn).GetEmployeeCombinedPermissions(employee.Id, mInfo.DeviceLocation.Id)[(int)Permissions.UnlockDevice])
                {
                    Log.Write(string.Format("Employee {0} ({1}) did not have permission to access the device",
                        employee.Id, employee.DisplayName));
                    mInfo.SaveEventLogToDatabase(AccessLogBuilder.UnlockedFailedUnauthorizedUser(mInfo.EventInfo, employee.Id,
                        request.ScanSource.GetDataIdValueForScanSource(mInfo.GuiType)));
                    mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.BadBuzz, null));
                }
                else BroadcastLogInEvent(request, employee);
            }
        }
    }

    /// <summary>
    /// Keeps the database lookup and permission check unchanged and replaces only what happens
    /// after a successful check.
    /// </summary>
    public class LogInPermissionCheckerPortal : LogInPermissionCheckerDb
    {
        public LogInPermissionCheckerPortal(IDeviceInfo info, LogInScanRouteRequest initialBlockingRequest = null) : base(info, initialBlockingRequest)
        {
        }

        protected override void BroadcastLogInEvent(UserScanData request, WcfEmployee employee)
        {
            // On this variant a scan from the door's badge reader opens the front door instead of
            // logging in; every other source logs in as usual.
            if (request.ScanSource == UserScanSources.DoorBadgeReader)
                mInfo.EventManager.GetEvent<Events.FrontDoorUnlockRequestEvent>().Publish(employee);
            else base.BroadcastLogInEvent(request, employee);
        }
    }

    public class LogInPermissionCheckerService : AbstractLogInPermissionChecker
    {
        public LogInPermissionCheckerService(IDeviceInfo info, LogInScanRouteRequest initialBlockingRequest = null) : base(info, initialBlockingRequest)
        { }

        protected override void CheckLogInRequest(UserScanData request)
        {
            // The service lookup runs inside a please-wait view showing the Downloading text. It
            // is given the same condition flags that are passed to TryServiceOp_Exception below.
            new PleaseWaitVM(() =>
            {
                LogInAttemptService(request);
            }, LocalizedText.GUIStrings.Downloading, mInfo, ConditionLocations.ServiceRequiredForUnlocking | ConditionLocations.BlockingNonCritical | ConditionLocations.ProceedQuestion).Launch();
        }

        private void LogInAttemptService(UserScanData request)
        {
            // With no service interface there is no lookup and no access event; the buzz carries
            // the ServiceConnectionRequired message instead.
            if (mInfo.ServiceInterface == null)
            {
                Log.Write(Log.Type.FAULT, "No service interface available to check log in request");
                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.BadBuzz, LocalizedText.GUIStrings.ServiceConnectionRequired));
                return;
            }
            // Only the scan value identifies the user in this request, and any null result is
            // handled as a rejection below.
            var loginInfo = ServiceOperationWrapper.TryServiceOp_Exception(mInfo, ConditionLocations.ServiceRequiredForUnlocking | ConditionLocations.BlockingNonCritical | ConditionLocations.ProceedQuestion,
                    () => mInfo.ServiceInterface.LogIn(0, request.ScanValue, null));

            if(loginInfo == null)
            {
                Log.Write(string.Format("Badge {0} from {1} returned null from service interface log in attempt",
                    request.ScanValue, request.ScanSource));
                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.BadBuzz, null));
                return;
            }

            // Only a returned employee leads to log-in. This path never calls
            // SaveEventLogToDatabase, so service rejections write no access-failure events, unlike
            // the database checker.
            if (loginInfo.Employee != null) BroadcastLogInEvent(request, loginInfo.Employee);
            else
            {
                Log.Write(Log.Type.WARN, "Service returned null employee in log in information");
                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.BadBuzz, null));
            }
        }
    }
}

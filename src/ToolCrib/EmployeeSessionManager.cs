/*
 * Runs an employee's tool crib session on top of BaseEmployeeSessionManager, adding an inactivity
 * monitor and handling for badge scans by other employees. A timeout forces a logout that closes
 * open overlays and commits the session; so does a scan by another employee who holds the crib
 * credential permission. When the session exits, a supplied signature is saved and queued as a
 * file transfer request. The exit callback then receives the pending scan that forced the logout,
 * or null.
 */
namespace ToolControlDevice.ToolCrib
{
    using System;
    using System.Data.Common;
    using Microsoft.Practices.Composite.Presentation.Events;
    using Common;
    using ToolControlGUI;
    using ToolControlGUI.HardwareInterfaces;
    using ToolControlGUI.ServiceInterface;
    using ToolControlGUI.Shared;
    using ToolControlOperations;
    using ToolControlOperations.FileManagement;
    using ToolControlGUI.ToolCrib;
    using ToolControlSystem;
    using ToolControlSystem.Enums;
    using ToolControlSystem.Wcf;
    using ToolControlDevice.StateManagers;
    using ToolControlDatabase;
    using ToolControlDatabase.Update;

    public class EmployeeSessionManager : BaseEmployeeSessionManager, IToolCribScreenManager
    {
        private readonly Action<UserScanData> mExitCallback;
        /// <summary>
        /// Set only when a qualifying badge scan forces a logout; otherwise the exit callback
        /// receives null.
        /// </summary>
        private UserScanData mPendingUserScanData = null;
        private ToolCribLogoutMonitor mAutoLogoutMonitor;

        /// <summary>
        /// These hide the base members, so they apply only when the object is used through this
        /// type or IToolCribScreenManager.
        /// </summary>
        public new bool IsSelected { get; set; }

        public new string Instructions => string.Empty;

        public EmployeeSessionManager(IDeviceInfo info, Action<UserScanData> exitCallback)
            : base(info, null, info.SessionEmployee, info.DeviceLocation.Id, info.DeviceConfig)
        {
            this.mExitCallback = exitCallback;
            // The monitor's timeout event is hooked here and unhooked in Dispose.
            this.mAutoLogoutMonitor = new ToolCribLogoutMonitor(info);
            this.mAutoLogoutMonitor.InactivityTimeoutEvent += this.OnInactivityTimeout;
        }

        public override void Dispose()
        {
            // The event is unhooked before the monitor is disposed, and the field is nulled so a
            // second Dispose skips this block.
            if (this.mAutoLogoutMonitor != null)
            {
                this.mAutoLogoutMonitor.InactivityTimeoutEvent -= this.OnInactivityTimeout;
                this.mAutoLogoutMonitor.Dispose();
                this.mAutoLogoutMonitor = null;
            }

            base.Dispose();
        }

        protected override void NonSessionEmployeeScanHandler(DbConnection dbConnection, UserScanData scanData, WcfEmployee employee)
        {
            // Without device info the scan is only logged and dropped.
            if (!(this.mInfo is IDeviceInfo info))
            {
                Log.Write(Log.Type.ERROR, $"Unexpected {nameof(this.mInfo)} type ... ignoring scan");
                return;
            }

            if (!info.DeviceConfig.CompleteCribSessionOnBadgeScan)
            {
                Log.Write($"{nameof(info.DeviceConfig.CompleteCribSessionOnBadgeScan)} option disabled ... ignoring scan");
                return;
            }

            // A scan by the employee who is already current is ignored.
            if (employee.Id == this.mInfo.CurrentEmployee.Id)
            {
                Log.Write($"Ignore attendant badge scan");
                return;
            }

            // The combined permissions for the scanned employee at the device location form an
            // array indexed by the Permissions enum.
            var permissions = new ProfileDb(dbConnection).GetEmployeeCombinedPermissions(employee.Id, info.DeviceLocation.Id);
            if (permissions[(int)Permissions.ToolCrib_ValidCredential_Hardcoded])
            {
                Log.Write($"Valid user badge scan ... logout current user and login the new user");
                // Stored before the background logout starts; ExitCallbackInvoke later passes it
                // to the exit callback.
                this.mPendingUserScanData = scanData;
                ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.TCSessionMGR_LogOut_InTCApp, this.mInfo, this.ForceLogout);
            }
            else
            {
                Log.Write($"Ignoring scan of user without proper permission");
                this.mInfo.EventManager.GetEvent<ToolControlGUI.SoundRequestEvent>().Publish(
                    new SoundInfo(SoundFiles.LoginFailed, null, 0));
            }
        }

        private void OnInactivityTimeout()
        {
            // The attention sound plays before the forced logout.
            this.mInfo.EventManager.GetEvent<ToolControlGUI.SoundRequestEvent>().Publish(
                new SoundInfo(SoundFiles.AttentionNeeded2, null, 0));

            this.ForceLogout();
        }

        private void ForceLogout()
        {
            (this.mInfo as IMediator)?.CloseAllOverlays(OverlayFinishTypes.Timeout);
            this.ExecuteCommit(true);
        }

        public bool AreThereUnsavedChanges()
        {
            // Always reports unsaved changes while this session is the screen.
            return true;
        }

        protected override void ExitCallbackInvoke(Action<string> callback, string sigString)
        {
            // A signature is saved only when a signature string and a session ID both exist and
            // info is device info; the save result is queued as a file transfer request in the
            // database.
            if (sigString != null && this.mInfo.EventInfo.SessionID != null)
            {
                if (this.mInfo is IDeviceInfo info)
                {
                    var fileTransferRequest = EmployeeSignatureMaker.Save(sigString, info.Device.SerialNumber,
                        this.mInfo.EventInfo.SessionID.Value);
                    using var dbConnection = DalFactory.GetDbConnection(this.mInfo.DbConnectionString);
                    dbConnection.Open();
                    new FileTransferRequestDb(dbConnection).Add(fileTransferRequest);
                }
            }

            // Runs whether or not a signature was saved.
            this.mExitCallback?.Invoke(this.mPendingUserScanData);
        }
    }
}

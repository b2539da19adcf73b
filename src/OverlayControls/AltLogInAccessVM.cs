/*
 * Grants a one-time elevated session for a protected action on a device. A logged-in employee
 * starts it by pressing Diagnostics, or a logged-out employee starts it by scanning a badge that
 * holds any of the required permissions. Activate runs an optional precheck, then claims
 * badge-scan routing and watches employee changes to keep the on-screen instructions current.
 * RequestDiagnosticsStart records the employee and permissions and asks the hardware layer to
 * enter special diagnostics mode. Its result callback either logs that employee in and runs the
 * protected action with CleanupAfterAccessAction as its callback, or shows an error and resets.
 */
using System;
using System.Linq;
using ToolControlDevice.Login;
using ToolControlDevice.StateManagers;
using ToolControlDevice;
using ToolControlGUI;
using ToolControlGUI.Diagnostics;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using Common;
using ToolControlSystem;
using ToolControlDatabase;
using ToolControlDatabase.Update;

namespace ToolControlDevice.OverlayControls
{
    public class AltLogInAccessVM : AbstractStandardDeviceOverlayVM
    {
        #region fields

        /// <summary>
        /// Serializes the scan, command and hardware-callback paths. C# locks are re-entrant, so
        /// RequestDiagnosticsStart can take the lock again when called from the other locked
        /// methods without deadlocking.
        /// </summary>
        private readonly object mLockObject = new object();
        private readonly IDeviceInfo mInfo;
        private readonly Permissions[] mRequiredPermissions;
        private readonly Action<Action<object>> mAccessActionWithCallback;
        private readonly Func<ConditionInfo> mPreCheckCall;
        /// <summary>
        /// Set once a start request is sent and cleared only when the start fails; volatile because
        /// DiagnosticsCommandCanExecute reads it without taking the lock.
        /// </summary>
        private volatile bool mLaunched;
        /// <summary>
        /// Employee installed through IMediator, together with mPermissions, once diagnostics mode
        /// starts; it comes either from the current login or from a badge lookup.
        /// </summary>
        private WcfEmployee mDiagnosticsEmployee;
        private bool[] mPermissions;
        private string mMessageText;

        #endregion

        #region constructor

        public AltLogInAccessVM(string title, IDeviceInfo info, Permissions[] requiredPermissions, Action<Action<object>> accessActionWithCallback, Func<ConditionInfo> preCheckCall)
            : base(title, info)
        {
            mInfo = info;
            mRequiredPermissions = requiredPermissions;
            mAccessActionWithCallback = accessActionWithCallback;
            mPreCheckCall = preCheckCall;
        }

        #endregion

        #region properties

        public string MessageText
        {
            get { return mMessageText; }
            set { mMessageText = value; OnPropertyChanged("MessageText"); }
        }

        #endregion

        protected override void CancelCommandExecute()
        {
            mInfo.HardwareLayer.EndSpecialDiagnosticsMode();
            base.CancelCommandExecute();
        }

        /// <summary>
        /// Offered only to a logged-in employee, and only while no request is outstanding.
        /// </summary>
        protected override bool DiagnosticsCommandCanExecute()
        {
            return mInfo.IsEmployeeLoggedIn && !mLaunched;
        }

        protected override void DiagnosticsCommandExecute()
        {
            lock (mLockObject)
            {
                // Re-checked under the lock because the enabled state of the button may be out of
                // date by the time the command runs.
                if (mLaunched) return;

                if (mInfo.IsEmployeeLoggedIn)
                {
                    RequestDiagnosticsStart();
                }
            }
        }

        private void RequestDiagnosticsStart()
        {
            lock (mLockObject)
            {
                if (mLaunched)
                {
                    Log.Write("Diagnostics already requested, returning");
                    return;
                }

                // A logged-in employee always replaces any captured one. When nobody is logged in,
                // a badge scan must already have set mDiagnosticsEmployee; otherwise there is no
                // one to elevate, and only the instructions are refreshed.
                if (mInfo.IsEmployeeLoggedIn)
                {
                    mDiagnosticsEmployee = mInfo.CurrentEmployee;
                    mPermissions = mInfo.CurrentEmployeePermissionsAtDevice.ToArray();
                }
                else if (mDiagnosticsEmployee == null)
                {
                    RefreshInstructions();
                    return;
                }

                // The flag is set before the hardware call, so a second scan or click arriving
                // during startup is turned away.
                mLaunched = true;
                mInfo.HardwareLayer.StartSpecialDiagnosticsMode(OnDiagnosticsModeStartResult);
                RefreshInstructions();
            }
        }

        private void OnDiagnosticsModeStartResult(ConditionCodes result)
        {
            lock (mLockObject)
            {
                if (result == ConditionCodes.Successful)
                {
                    ((IMediator)mInfo).SetLoggedInEmployee(mDiagnosticsEmployee, mPermissions);
                    // CleanupAfterAccessAction runs only when the action calls it back; until then
                    // the elevated employee stays logged in.
                    mAccessActionWithCallback?.Invoke(CleanupAfterAccessAction);
                }
                else
                {
                    new ToolControlGUI.Shared.ErrorMessageOverlayVM(new ConditionInfo(result, ConditionLocations.ErrorShowDiagStart), mInfo).Launch();
                    // Resetting these three fields returns the overlay to its state before the
                    // request, so another scan or click can retry.
                    mLaunched = false;
                    mDiagnosticsEmployee = null;
                    mPermissions = null;
                    RefreshInstructions();
                }
            }
        }

        public override void Activate()
        {
            // A null precheck or a Successful result lets activation continue. Any other condition
            // shows its short text and returns before scan routing or subscriptions are set up.
            var precheckOutcome = mPreCheckCall?.Invoke();
            if (precheckOutcome != null && precheckOutcome.Condition != ConditionCodes.Successful)
            {
                Log.Write(precheckOutcome.DevInfo());
                MessageText = precheckOutcome.ShortDisplay;
                return;
            }

            // Asks for badge scans to be routed to OnUserScanDataEvent while this overlay is open;
            // OnFinished publishes the matching release with false.
            mInfo.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, nameof(AltLogInAccessVM), "alt login access special function", OnUserScanDataEvent));
            mInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Subscribe(OnCurrentEmployeeUpdated, true);

            RefreshInstructions();
        }

        private void OnCurrentEmployeeUpdated(WcfEmployee newEmployee)
        {
            RefreshInstructions();
        }

        private void RefreshInstructions()
        {
            // Example: logged in and already launched shows a log-out prompt, either the shared
            // text or the hardware's own message when it has no logout support. Logged in but not
            // launched explains how to start. Logged out asks for a badge.
            if (mInfo.IsEmployeeLoggedIn)
            {
                if (mLaunched)
                {
                    if (mInfo.HardwareLayer.SupportsLogout)
                    {
                        MessageText = GUIStrings.CompleteLogOutToContinue;
                    }
                    else
                    {
                        MessageText = mInfo.HardwareLayer.LogOutMessage;
                    }
                }
                else
                {
                    MessageText = GUIStrings.DiagnosticsStartRequiresEndSession + "\n" + GUIStrings.DiagnosticsStartInstructions;
                }
            }
            else
            {
                MessageText = GUIStrings.ScanBadgeForAccess;
            }
        }

        protected override void OnFinished()
        {
            mInfo.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, nameof(AltLogInAccessVM), "alt login access special function", OnUserScanDataEvent));
            mInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Unsubscribe(OnCurrentEmployeeUpdated);
            base.OnFinished();
        }

        private void OnUserScanDataEvent(UserScanData data)
        {
            // Exceptions from the database lookup go to the shared display handler under the
            // HandleEmployeeLogin location rather than escaping the scan callback.
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.HandleEmployeeLogin, mInfo, () => LaunchIfValidPermission(data), null);
        }

        private void LaunchIfValidPermission(UserScanData data)
        {
            lock (mLockObject)
            {
                // Badges are acted on only while nobody is logged in and no request is pending; a
                // logged-in employee uses the Diagnostics command instead.
                if (mLaunched || mInfo.IsEmployeeLoggedIn) return;

                bool hasPermission = false;
                WcfEmployee emp;
                bool[] permissions;

                using (var dbConnection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    dbConnection.Open();

                    var empDb = new EmployeeDb(dbConnection, false);
                    emp = empDb.GetByBadge(data.ScanValue);
                    // An unknown badge leaves hasPermission false, so it ends in the failure beep
                    // below.
                    if (emp == null)
                    {
                        Log.Write($"Badge {data.ScanValue} from {data.ScanSource} did not match any employee");
                        permissions = null;
                    }
                    else
                    {
                        var profileDb = new ProfileDb(dbConnection, false);
                        permissions = profileDb.GetEmployeeCombinedPermissions(emp.Id, mInfo.DeviceLocation.Id);
                        // Permissions are the combined set for this employee at this device's
                        // location, indexed by the Permissions enum value; any one required suffices.
                        hasPermission = mRequiredPermissions.Any(p => permissions[(int)p]);
                        if (!hasPermission)
                        {
                            Log.Write($"Employee {emp.Id} ({emp.DisplayName}) did not have any required permission {string.Join(", ", mRequiredPermissions)}");
                        }
                        else
                        {
                            Log.Write($"Employee {emp.Id} ({emp.DisplayName}) has a permission of {string.Join(", ", mRequiredPermissions)}, launching alt log in access");
                        }
                    }
                }

                // Example: with required permissions {A, B}, an employee whose combined set grants
                // only B passes, while one granting neither gets the double-fail beep.
                if (hasPermission)
                {
                    mDiagnosticsEmployee = emp;
                    mPermissions = permissions;

                    RequestDiagnosticsStart();
                }
                else
                {
                    mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.ErrorBeepDoubleFail));
                }
            }
        }

        private void CleanupAfterAccessAction(object a)
        {
            Log.Write("Cleanup alt log in access, restoring logged out state");
            ((IMediator)mInfo).SetLoggedOutEmployee();
            mInfo.HardwareLayer.EndSpecialDiagnosticsMode();
            mInfo.EventManager.GetEvent<Events.LogOutCompleteEvent>().Publish(new object());

            OnFinished();
        }
    }
}

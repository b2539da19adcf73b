using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Login
{
    /// <summary>
    /// Base class that handles LogInScanRoutiungRequests and deals directly with
    /// a user scan by determining if the user has the required permissions.
    /// </summary>
    public abstract class AbstractLogInPermissionChecker
    {
        #region Member Variables
        /// <summary>
        /// Gives the event manager used for all subscriptions and the CurrentEmployee compared
        /// against each scan.
        /// </summary>
        protected readonly IDeviceInfo mInfo;
        protected abstract void CheckLogInRequest(UserScanData request);
        /// <summary>
        /// A stack of active reroute requests. Only the last one added gets each scan, and while
        /// any entry remains, no scan reaches CheckLogInRequest.
        /// </summary>
        private readonly List<LogInScanRouteRequest> mRerouteRequestList = new List<LogInScanRouteRequest>();
        /// <summary>
        /// Guards mRerouteRequestList, which is changed from event handlers and read on the
        /// background scan thread.
        /// </summary>
        private readonly object mLockObject = new object();
        #endregion

        #region Constructors
        protected AbstractLogInPermissionChecker(IDeviceInfo info, LogInScanRouteRequest initialBlockingRequest = null)
        {
            // Init fields.
            mInfo = info;
            // A blocking request passed here takes scans from the very first one, before any route
            // event can arrive.
            if (initialBlockingRequest != null)
                mRerouteRequestList.Add(initialBlockingRequest);

            // Subscribe to events.
            mInfo.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnLogInScanEvent, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Subscribe(OnLogInScanRouteRequestEvent, true);
            mInfo.EventManager.GetEvent<UserScanIgnoreEvent>().Subscribe(OnUserScanIgnoreEvent, true);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Must be called to drop the three subscriptions. The class does not implement
        /// IDisposable, so a using block will not call this.
        /// </summary>
        public void Dispose()
        {
            mInfo.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnLogInScanEvent);
            mInfo.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Unsubscribe(OnLogInScanRouteRequestEvent);
            mInfo.EventManager.GetEvent<UserScanIgnoreEvent>().Unsubscribe(OnUserScanIgnoreEvent);
        }
        #endregion

        #region Event Handlers

        private void OnUserScanIgnoreEvent(bool ignoreScans)
        {
            // All ignore requests share the id "ignore scans", so true adds a single blocker that
            // swallows scans and false removes it. Calling true twice still leaves only one entry.
            OnLogInScanRouteRequestEvent(new LogInScanRouteRequest(ignoreScans, "ignore scans", "manual ignore", _ => { }));
        }

        private void OnLogInScanRouteRequestEvent(LogInScanRouteRequest routingRequest)
        {
            lock (mLockObject)
            {
                // Remove uses Equals, which compares SubscriberId only. So a repeated subscribe
                // replaces the old entry and moves it to the top of the stack, and a cancel only
                // needs the same id.
                mRerouteRequestList.Remove(routingRequest);
                if (routingRequest.IsSubscribing)
                    mRerouteRequestList.Add(routingRequest);
            }
        }

        private void OnLogInScanEvent(UserScanData request)
        {
            HandleLogInScanRequest(request);
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Decides to either process the login attempt or ignore it based on alternate scan 
        /// routing rules, device not supporting login and other conditions.
        /// </summary>
        /// <param name="request"></param>
        private void HandleLogInScanRequest(UserScanData request)
        {
            // First, check for alternate routing requests.
            bool handledRequest = HandleAlternateScanRouting(request);
            if (handledRequest)
                return;

            // Ignore.  This is already the current logged in employee, so just leave the device at the home screen.
            if (BadgeMatchesEmployee(mInfo.CurrentEmployee, request.ScanValue))
            {
               Log.Write("Credentials match current employee, ignoring log in attempt");
               return;
            }

            // Reached only when no reroute request is active and the scan is not the current
            // employee's badge.
            CheckLogInRequest(request);
        }

        /// <summary>
        /// Check to see if any of the registered LogInScanRouteRequests match the credentials, if
        /// so, just call the callback and return.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private bool HandleAlternateScanRouting(UserScanData request)
        {
            LogInScanRouteRequest potentialRequest;
            lock (mLockObject)
            {
                // Only the top request is read under the lock. Its callback runs outside the lock,
                // so a callback may publish route requests without deadlocking.
                potentialRequest = mRerouteRequestList.LastOrDefault();
            }

            if (potentialRequest != null)
            {
                // A request with a null callback, such as the one the login state manager
                // publishes, still returns true. The scan is then swallowed, which is how login
                // blocks other scans.
                potentialRequest.Callback?.Invoke(request);
                return true;
            }

            // Current scan is not being intercepted by a subscriber.
            return false;
        }

        /// <summary>
        /// Broadcast the message and then present the employee to the provided activity
        /// </summary>
        /// <param name="request"></param>
        /// <param name="employee"></param>
        protected virtual void BroadcastLogInEvent(UserScanData request, WcfEmployee employee)
        {
            Log.Write($"Starting login for employee {employee.Id} ({employee.DisplayName})");
            mInfo.EventManager.GetEvent<Events.LogInStartEvent>().Publish(employee);
        }


        #endregion

        #region Public Methods
        /// <summary>
        /// Returns true if the given badge is either the primary employee badge or a temporary badge according to the
        /// representation of the employee in the given display manager info object.
        /// </summary>
        /// <param name="employee"></param>
        /// <param name="badge"></param>
        /// <returns></returns>
        public static bool BadgeMatchesEmployee(WcfEmployee employee, string badge)
        {
            // Check if credentials match employee badge
            if (string.Equals(employee.Badge, badge, StringComparison.OrdinalIgnoreCase))
                return true;

            // Check if credentials match temporary badge
            if (employee.TemporaryBadge != null && string.Equals(employee.TemporaryBadge.Badge, badge, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }
        #endregion
    }
}

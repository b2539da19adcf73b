using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.Events.Device
{
    /// <summary>
    /// Event logs of the program starting and shutting down, of shutdowns found improper at the
    /// next start, and of cameras that did not wake.
    /// </summary>
    public static class PowerLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The program started.</summary>
        public static WcfEventLog Started(EventLogInfo eventInfo)
        {
            return EventLog.Create(EventLogTypes.PowerStarted, eventInfo, null, "Program started");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The program shut down normally (also to restart, update, reinitialize or deactivate); employee: who was logged in, if anyone.</summary>
        public static WcfEventLog Completed(EventLogInfo eventInfo, int? employeeId)
        {
            return ShutdownLog(EventLogTypes.PowerCompleted, eventInfo, employeeId, null, "Shutdown completed");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The program shut down because the battery was low.</summary>
        public static WcfEventLog CompletedLowBattery(EventLogInfo eventInfo, int? employeeId)
        {
            return ShutdownLog(EventLogTypes.PowerCompletedLowBattery, eventInfo, employeeId, null, "Shutdown completed, low battery");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The program shut down for a Windows restart or end of session.</summary>
        public static WcfEventLog CompletedWindowsSession(EventLogInfo eventInfo, int? employeeId)
        {
            return ShutdownLog(EventLogTypes.PowerCompletedWindowsSession, eventInfo, employeeId, null, "Shutdown completed, Windows session ended");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The program had to shut down at once because the battery was almost empty.</summary>
        public static WcfEventLog FailedEmergencyBattery(EventLogInfo eventInfo, int? employeeId)
        {
            return ShutdownLog(EventLogTypes.PowerFailedEmergencyBattery, eventInfo, employeeId, null, "Emergency shutdown, battery critical");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Found at start: the program last ended without shutting down properly; the time is the
        /// last heartbeat, the employee who was logged in then.
        /// </summary>
        public static WcfEventLog FailedImproper(EventLogInfo eventInfo, int? employeeId, DateTime date)
        {
            return ShutdownLog(EventLogTypes.PowerFailedImproper, eventInfo, employeeId, date, "Improper shutdown");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Found at start: the device was not locked when the program last ended.</summary>
        public static WcfEventLog ShutdownUnlocked(EventLogInfo eventInfo, int? employeeId, DateTime date)
        {
            return ShutdownLog(EventLogTypes.PowerShutdownUnlocked, eventInfo, employeeId, date, "Shutdown while unlocked");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Cameras that failed to wake from sleep on a fast boot (their numbers, in the order given).</summary>
        public static WcfEventLog FastBootWakeFromSleepError(EventLogInfo eventInfo, IEnumerable<int> cameras)
        {
            string cameraList = string.Join(",", cameras ?? Enumerable.Empty<int>());
            WcfEventLog log = EventLog.Create(EventLogTypes.PowerFastBootWakeFromSleepError, eventInfo, null,
                EventLog.WithDetails("Camera wake from sleep error, cameras", cameraList));
            log.AdditionalInformation = cameraList;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog ShutdownLog(EventLogTypes type, EventLogInfo eventInfo, int? employeeId, DateTime? date, string description)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, date, description);
            log.EmployeeId = employeeId;
            return log;
        }
    }
}

using System;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.Events.Device
{
    /// <summary>
    /// Event logs of access to the device: sessions, refused credentials, unlocking, doors and
    /// drawers, and the portal's security pictures.
    /// </summary>
    public static class AccessLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>An employee logged in; the special log data (how the session came about, if unusual) is kept as details.</summary>
        public static WcfEventLog SessionStarted(EventLogInfo eventInfo, int employeeId, string specialLogData)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AccessSessionStarted, eventInfo, null,
                EventLog.WithDetails("Session started", specialLogData));
            log.EmployeeId = employeeId;
            log.AdditionalInformation = specialLogData;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The session ended at that time.</summary>
        public static WcfEventLog SessionCompleted(EventLogInfo eventInfo, int employeeId, DateTime date)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AccessSessionCompleted, eventInfo, date, "Session completed");
            log.EmployeeId = employeeId;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>An employee was refused because of their issued tools (or because that could not be checked); the reason is the details.</summary>
        public static WcfEventLog AccessDeniedIssuedToolLockOut(EventLogInfo eventInfo, int employeeId, string additionalInformation)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AccessDeniedIssuedToolLockOut, eventInfo, null,
                EventLog.WithDetails("Access denied, issued tool lockout", additionalInformation));
            log.EmployeeId = employeeId;
            log.AdditionalInformation = additionalInformation;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// A credential did not unlock the device: no employee has it (employee null; the scanned
        /// value is kept unless it was typed on the keypad) or the employee may not unlock it.
        /// </summary>
        /// <param name="dataId">The reader it was scanned at (UserScanSources.GetDataIdValueForScanSource).</param>
        public static WcfEventLog UnlockedFailedUnauthorizedUser(EventLogInfo eventInfo, int? employeeId, int dataId, string scanValue = null)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AccessUnlockedFailedUnauthorizedUser, eventInfo, null,
                employeeId == null ? "Unlock failed, unknown credential" : "Unlock failed, employee not authorized for this device");
            log.EmployeeId = employeeId;
            log.DataId = dataId;
            log.DataValue = scanValue;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The door's lock was released for the employee whose access is pending.</summary>
        public static WcfEventLog UnlockedStarted(EventLogInfo eventInfo, int? pendingEmployeeId)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AccessUnlockedStarted, eventInfo, null, "Unlocked");
            log.EmployeeId = pendingEmployeeId;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The door's lock closed again after an unlock.</summary>
        public static WcfEventLog UnlockedCompleted(EventLogInfo eventInfo, int? pendingEmployeeId)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AccessUnlockedCompleted, eventInfo, null, "Unlock completed");
            log.EmployeeId = pendingEmployeeId;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The device was found open or unlocked without an unlock by the program.</summary>
        public static WcfEventLog UnlockedStartedSpontaneous(EventLogInfo eventInfo)
        {
            return EventLog.Create(EventLogTypes.AccessUnlockedStartedSpontaneous, eventInfo, null, "Unlocked spontaneously");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A spontaneous unlock ended: the device is locked again.</summary>
        public static WcfEventLog UnlockedCompletedSpontaneous(EventLogInfo eventInfo)
        {
            return EventLog.Create(EventLogTypes.AccessUnlockedCompletedSpontaneous, eventInfo, null, "Spontaneous unlock completed");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>An attendant's scan let the door be unlocked without the usual checks.</summary>
        public static WcfEventLog UnlockWithAttendantBypass(EventLogInfo eventInfo, DateTime date, int employeeId)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AccessUnlockWithAttendantBypass, eventInfo, date, "Unlocked with attendant bypass");
            log.EmployeeId = employeeId;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The door was opened.</summary>
        public static WcfEventLog DoorStarted(EventLogInfo eventInfo, int? pendingEmployeeId = null)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AccessDoorStarted, eventInfo, null, "Door opened");
            log.EmployeeId = pendingEmployeeId;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The door was closed.</summary>
        public static WcfEventLog DoorCompleted(EventLogInfo eventInfo, int? pendingEmployeeId = null)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AccessDoorCompleted, eventInfo, null, "Door closed");
            log.EmployeeId = pendingEmployeeId;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        public static WcfEventLog DrawerOpen(int drawer, EventLogInfo eventInfo)
        {
            return DrawerLog(EventLogTypes.AccessDrawerOpen, null, drawer, eventInfo, "opened");
        }

        //---------------------------------------------------------------------------------------------
        public static WcfEventLog DrawerClose(int drawer, EventLogInfo eventInfo)
        {
            return DrawerLog(EventLogTypes.AccessDrawerClose, null, drawer, eventInfo, "closed");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The drawer's cameras reported a bad scan when it closed.</summary>
        public static WcfEventLog DrawerFailedBadScan(int drawer, EventLogInfo eventInfo)
        {
            return DrawerLog(EventLogTypes.AccessDrawerFailedBadScan, null, drawer, eventInfo, "bad scan");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The drawer closed without being opened far enough for a complete scan (time: now when none is given).</summary>
        public static WcfEventLog DrawerFailedIncompleteScan(DateTime? date, int drawer, EventLogInfo eventInfo)
        {
            return DrawerLog(EventLogTypes.AccessDrawerFailedIncompleteScan, date, drawer, eventInfo, "incomplete scan, not opened far enough");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The security camera took a picture; the time is the one the saved image is named by,
        /// the trigger is kept as the DataId and the title as the DataValue.
        /// </summary>
        public static WcfEventLog SecurityImageTaken(EventLogInfo eventInfo, DateTime date, PortalImageTriggerEvents triggerEvent, string imageTitle)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.AccessSecurityImageTaken, eventInfo, date,
                EventLog.WithDetails("Security image taken", imageTitle ?? triggerEvent.ToString()));
            log.DataId = (int)triggerEvent;
            log.DataValue = imageTitle;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog DrawerLog(EventLogTypes type, DateTime? date, int drawer, EventLogInfo eventInfo, string what)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, date, $"Drawer {drawer} {what}");
            log.Drawer = drawer;
            return log;
        }
    }
}

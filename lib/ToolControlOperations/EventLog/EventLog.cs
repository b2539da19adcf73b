using System;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog
{
    /// <summary>
    /// What the event log builders share: a new log filled from the device's event context, and
    /// the text of a changed value.
    /// </summary>
    public static class EventLog
    {
        /// <summary>Shown for a value that is not set.</summary>
        private const string NO_VALUE = "(none)";

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// "label: old -> new", e.g. "Rx: -60 -> -55"; a missing or empty value reads "(none)".
        /// </summary>
        public static string FormatDataFieldForChangeWithLabel(string label, string oldValue, string newValue)
        {
            return $"{label}: {FormatDataFieldForChange(oldValue, newValue)}";
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>"old -> new"; a missing or empty value reads "(none)".</summary>
        internal static string FormatDataFieldForChange(string oldValue, string newValue)
        {
            return $"{ValueText(oldValue)} -> {ValueText(newValue)}";
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The value, or "(none)" when it is missing or empty.</summary>
        internal static string ValueText(string value)
        {
            return string.IsNullOrEmpty(value) ? NO_VALUE : value;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// A new log of that event: its category (the type's hundreds), the time (now when none is
        /// given), the description, and the device's location and, while a session is open, the
        /// session and its work location, as the event context holds them now (a log built now and
        /// saved later keeps them).
        /// </summary>
        internal static WcfEventLog Create(EventLogTypes type, EventLogInfo eventInfo, DateTime? date, string description)
        {
            if (eventInfo == null)
            {
                throw new ArgumentNullException(nameof(eventInfo), $"No event context for event log {type}");
            }
            WcfEventLog log = Create(type, eventInfo.DeviceLocationId, date, description);
            log.DeviceParentLocationId = eventInfo.DeviceParentLocationId;
            log.SessionId = eventInfo.SessionID;
            log.WorkLocationParentId = eventInfo.WorkLocationParentId;
            log.WorkLocationId = eventInfo.WorkLocation?.Id;
            log.LocationGenericId = eventInfo.LocationGeneric?.Id;
            log.WorkOrder = eventInfo.WorkOrder;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A new log of that event at a device location, outside any session.</summary>
        internal static WcfEventLog Create(EventLogTypes type, int deviceLocationId, DateTime? date, string description)
        {
            return new WcfEventLog
            {
                Type = type,
                Category = (EventLogCategories)((int)type / 100),
                EventTime = ToUtc(date ?? DateTime.UtcNow),
                Description = description,
                DeviceLocationId = deviceLocationId
            };
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The description with the details after a colon, or alone when there are none.</summary>
        internal static string WithDetails(string description, string details)
        {
            return string.IsNullOrWhiteSpace(details) ? description : $"{description}: {details}";
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Event times are UTC; a local time is converted, an unspecified one is taken as UTC.</summary>
        private static DateTime ToUtc(DateTime date)
        {
            switch (date.Kind)
            {
                case DateTimeKind.Local:
                    return date.ToUniversalTime();
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(date, DateTimeKind.Utc);
                default:
                    return date;
            }
        }
    }
}

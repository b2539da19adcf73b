using System;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.Events
{
    /// <summary>
    /// Event logs of tools in process at a kiosk pickup, one per tool in a tracking bag: the
    /// tool in process, its tracking id and the bag's tag.
    /// </summary>
    public static class ToolProcessLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The user confirmed by hand a bag whose tag was not read (time: now when none is given).</summary>
        public static WcfEventLog TrackingBagTagManuallyConfirmedByUser(EventLogInfo eventInfo, DateTime? date, int toolInProcessId, int trackingId, string bagTag)
        {
            return BagLog(EventLogTypes.ToolProcessTrackingBagTagManuallyConfirmedByUser, eventInfo, date, toolInProcessId, trackingId, bagTag,
                "tag confirmed manually by user");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The user chose not to pick up the bag.</summary>
        public static WcfEventLog TrackingBagPickupCancelled(EventLogInfo eventInfo, DateTime? date, int toolInProcessId, int trackingId, string bagTag)
        {
            return BagLog(EventLogTypes.ToolProcessTrackingBagPickupCancelled, eventInfo, date, toolInProcessId, trackingId, bagTag,
                "pickup cancelled");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The bag was not in its compartment.</summary>
        public static WcfEventLog TrackingBagNotInCompartment(EventLogInfo eventInfo, DateTime? date, int toolInProcessId, int trackingId, string bagTag)
        {
            return BagLog(EventLogTypes.ToolProcessTrackingBagNotInCompartment, eventInfo, date, toolInProcessId, trackingId, bagTag,
                "not in compartment");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The bag's tag was not attached to it.</summary>
        public static WcfEventLog TrackingBagTagUnattached(EventLogInfo eventInfo, DateTime? date, int toolInProcessId, int trackingId, string bagTag)
        {
            return BagLog(EventLogTypes.ToolProcessTrackingBagTagUnattached, eventInfo, date, toolInProcessId, trackingId, bagTag,
                "tag not attached");
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog BagLog(EventLogTypes type, EventLogInfo eventInfo, DateTime? date, int toolInProcessId, int trackingId,
            string bagTag, string what)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, date, $"Tracking bag {EventLog.ValueText(bagTag)} (tracking {trackingId}) {what}");
            log.ToolInProcessId = toolInProcessId;
            log.TrackingId = trackingId;
            log.DataValue = bagTag;
            return log;
        }
    }
}

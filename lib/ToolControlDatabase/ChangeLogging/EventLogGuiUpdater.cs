using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlGUI;
using ToolControlGUI.Events;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.ChangeLogging
{
    /// <summary>
    /// Saves event logs to the device's EventLog queue (each log gets its queue ID) and publishes
    /// <see cref="EventUpdateEvent"/> with them, which wakes the service connection to upload them.
    /// Event logs reach the service only through that queue.
    /// </summary>
    public class EventLogGuiUpdater : AbstractGuiUpdater
    {
        private readonly List<WcfEventLog> mEventLogs;

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.EventLog;

        //---------------------------------------------------------------------------------------------
        /// <summary>Null entries of the list are left out.</summary>
        public EventLogGuiUpdater(List<WcfEventLog> eventLogs)
        {
            mEventLogs = eventLogs?.Where(l => l != null).ToList() ?? new List<WcfEventLog>();
        }

        //---------------------------------------------------------------------------------------------
        protected override void FireEvents(IEventAggregator eventAggregator)
        {
            if (mEventLogs.Count > 0)
            {
                eventAggregator.GetEvent<EventUpdateEvent>().Publish(mEventLogs.Cast<object>().ToArray());
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Event logs reach the service only through the device's EventLog queue.</summary>
        protected override void InternalUpdateToService(IDisplayManagerInfo info)
        {
            throw new NotSupportedException();
        }

        //---------------------------------------------------------------------------------------------
        protected override IDbUpdateManager GetUpdater()
        {
            return new EventLogUpdater(mEventLogs);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the logs to the EventLog table on the log info's connection.</summary>
        private sealed class EventLogUpdater : IDbUpdateManager
        {
            private readonly List<WcfEventLog> mLogs;

            public EventLogUpdater(List<WcfEventLog> logs)
            {
                mLogs = logs;
            }

            public void ManageUpdate(LogInfo logInfo)
            {
                if (mLogs.Count > 0)
                {
                    new EventLogDb(logInfo.DbConnection, false).AddEventLogs(mLogs);
                }
            }
        }
    }
}

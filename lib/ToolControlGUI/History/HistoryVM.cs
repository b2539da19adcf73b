using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlDatabase.Update;
using ToolControlGUI.AdminClient;
using ToolControlGUI.Events;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.History
{
    /// <summary>
    /// The History tab of the administration screen: the display's recent events, newest first —
    /// those recorded while the tab exists and those still queued in the database for the service.
    /// </summary>
    public class HistoryVM : AbstractAdminTabItemVM
    {
        private readonly object mSeenLock = new object();
        private readonly List<WcfEventLog> mSeen = new List<WcfEventLog>();

        //---------------------------------------------------------------------------------------------
        public HistoryVM(IDisplayManagerInfo info)
            : base(info, "History")
        {
            Info.EventManager.GetEvent<EventUpdateEvent>().Subscribe(OnEventUpdate, ThreadOption.BackgroundThread, true);
        }

        //---------------------------------------------------------------------------------------------
        public override void Dispose()
        {
            Info.EventManager.GetEvent<EventUpdateEvent>().Unsubscribe(OnEventUpdate);
            base.Dispose();
        }

        //---------------------------------------------------------------------------------------------
        protected override IEnumerable<AdminListItem> LoadItems(DbConnection connection)
        {
            List<WcfEventLog> logs = new EventLogDb(connection, false).GetNextBatch();
            lock (mSeenLock)
            {
                logs.AddRange(mSeen);
            }
            return logs
                .GroupBy(l => l.ID > 0 ? l.ID.ToString() : $"{l.EventTime.Ticks}/{l.Type}/{l.Description}")
                .Select(g => g.First())
                .OrderByDescending(l => l.EventTime)
                .Select(ToItem)
                .ToList();
        }

        //---------------------------------------------------------------------------------------------
        private static AdminListItem ToItem(WcfEventLog log)
        {
            var details = new List<string> { log.Description };
            if (!string.IsNullOrWhiteSpace(log.AdditionalInformation))
            {
                details.Add(log.AdditionalInformation);
            }
            if (log.EmployeeId.HasValue)
            {
                details.Add($"Employee: {log.EmployeeId}");
            }
            if (log.ToolId.HasValue)
            {
                details.Add($"Tool: {log.ToolId}");
            }
            return new AdminListItem(log.ID, $"{log.EventTime.ToLocalTime():g}  {log.Type}", string.Join("\n", details));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Keeps the events just recorded and shows them when the tab is shown.</summary>
        private void OnEventUpdate(object[] logs)
        {
            List<WcfEventLog> eventLogs = logs?.OfType<WcfEventLog>().ToList() ?? new List<WcfEventLog>();
            if (eventLogs.Count == 0)
            {
                return;
            }
            lock (mSeenLock)
            {
                mSeen.AddRange(eventLogs);
            }
            if (IsSelected)
            {
                ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(Refresh);
            }
        }
    }
}

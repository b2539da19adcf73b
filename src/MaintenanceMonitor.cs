/*
 * Keeps each tool's MaintenanceWarning and MaintenanceOverdue statuses in line with its
 * maintenance records. Construction reconciles every tool once, then subscribes to three
 * aggregator events on background threads: a date change or master maintenance change reruns the
 * full reconciliation, and a single-tool maintenance update rechecks only that tool. Both paths
 * compare maintenances due at local time with the statuses stored in the database, build set or
 * clear updates only where they differ, and push them through ToolChangeLocalUpdater stamped with
 * UTC time. Dispose must be called to unsubscribe.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlGUI;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice;

public class MaintenanceMonitor
{
    private readonly IDeviceInfo mInfo;

    public MaintenanceMonitor(IDeviceInfo info)
    {
        mInfo = info;
        // The initial pass is invoked before any subscription exists, so events published during
        // it do not reach this monitor.
        UpdateAllMaintenanceStatusChanges();

        // ToolControlSystem.Events is written out because inside this namespace the plain name
        // Events resolves to ToolControlDevice.Events. The true argument is Prism's
        // keepSubscriberReferenceAlive, holding strong references so the monitor stays alive while
        // subscribed; handlers run on background threads, so passes can overlap.
        mInfo.EventManager.GetEvent<ToolControlSystem.Events.DateChangedEvent>().Subscribe(OnDateChangedEvent, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.BackgroundThread, true);
        mInfo.EventManager.GetEvent<ToolMaintenanceUpdateEvent>().Subscribe(UpdateMaintenanceStatusForSingleTool, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.BackgroundThread, true);
        mInfo.EventManager.GetEvent<MasterMaintenanceUpdateEvent>().Subscribe(OnMasterMaintenanceChangedEvent, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.BackgroundThread, true);
    }

    /// <summary>
    /// Without this call the strong subscriptions keep the monitor and its handlers live.
    /// </summary>
    public void Dispose()
    {
        mInfo.EventManager.GetEvent<MasterMaintenanceUpdateEvent>().Unsubscribe(OnMasterMaintenanceChangedEvent);
        mInfo.EventManager.GetEvent<ToolMaintenanceUpdateEvent>().Unsubscribe(UpdateMaintenanceStatusForSingleTool);
        mInfo.EventManager.GetEvent<ToolControlSystem.Events.DateChangedEvent>().Unsubscribe(OnDateChangedEvent);
    }

    private void OnDateChangedEvent(object data)
    {
        UpdateAllMaintenanceStatusChanges();
    }

    /// <summary>
    /// The id list is ignored; any master change reruns the full reconciliation.
    /// </summary>
    private void OnMasterMaintenanceChangedEvent(List<int> masterToolIdList)
    {
        UpdateAllMaintenanceStatusChanges();
    }

    private void UpdateAllMaintenanceStatusChanges()
    {
        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.MaintenanceMonitor, mInfo, () =>
        {
            Log.Write("Updating Maintenance Status");

            var statuses = new List<WcfToolStatusUpdate>();
            using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();

                DateTime timeLocal = DateTime.Now;
                DateTime timeUtc = DateTime.UtcNow;

                var maintenanceGetter = new WcfToolMaintenanceGetter(connection);
                var statusGetter = new WcfToolStatusGetter(connection);

                // Distinct because one tool can have several warned maintenances. For example
                // warned tools {1,2,3} against existing warning statuses {3,4} yield set updates
                // for 1 and 2 and a clear for 4, while tool 3 is left alone.
                var warnedToolStatusIds = maintenanceGetter.FilterByWarnedMaintenances(timeLocal).Select(tm => tm.ToolId).Distinct().ToList();
                var warnedStatusIds = statusGetter.FilterByStatusType(ToolStatuses.MaintenanceWarning).Select(ts => ts.ToolID).ToList();

                // Create statuses to set (those that are in update but not already set)
                foreach (int id in warnedToolStatusIds.Except(warnedStatusIds))
                { statuses.Add(CreateToolStatusUpdate(id, ToolStatuses.MaintenanceWarning, false, timeUtc)); }

                // Create statuses to clear (those that are not in update but are already set)
                foreach (int id in warnedStatusIds.Except(warnedToolStatusIds))
                { statuses.Add(CreateToolStatusUpdate(id, ToolStatuses.MaintenanceWarning, true, timeUtc)); }

                // Same reconciliation for overdue, so one tool can collect both a warning and an
                // overdue update in a single pass.
                var overdueToolStatusIds = maintenanceGetter.FilterByOverdueMaintenances(timeLocal).Select(tm => tm.ToolId).Distinct().ToList();
                var overdueStatusIds = statusGetter.FilterByStatusType(ToolStatuses.MaintenanceOverdue).Select(ts => ts.ToolID).ToList();

                // Create statuses to set (those that are in update but not already set)
                foreach (int id in overdueToolStatusIds.Except(overdueStatusIds))
                { statuses.Add(CreateToolStatusUpdate(id, ToolStatuses.MaintenanceOverdue, false, timeUtc)); }

                // Create statuses to clear (those that are not in update but are already set)
                foreach (int id in overdueStatusIds.Except(overdueToolStatusIds))
                { statuses.Add(CreateToolStatusUpdate(id, ToolStatuses.MaintenanceOverdue, true, timeUtc)); }
            }

            if (statuses.Count > 0)
            {
                var changes = new List<WcfToolChangeUpdate>();
                // One change per tool carries all its status updates, e.g. tool 1 setting warning
                // and clearing overdue becomes one WcfToolChangeUpdate with two entries.
                foreach (var group in statuses.GroupBy(su => su.ToolStatus.ToolID))
                {
                    changes.Add(new WcfToolChangeUpdate(group.Key, null, null, group.ToArray(), null, null, null, null, default(int?)));
                }

                // The updater gets the connection string, since the connection above is already
                // disposed here.
                var updater = new ToolChangeLocalUpdater(changes, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache);
                updater.Execute(-1, mInfo.EventManager, mInfo.DbConnectionString, postUpdateChildTools: true);
            }
        });
    }

    private void UpdateMaintenanceStatusForSingleTool(int toolId)
    {
        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.MaintenanceMonitorSingleTool, mInfo, () =>
        {
            List<WcfToolStatusUpdate> statuses = new List<WcfToolStatusUpdate>();
            using (DbConnection connection = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                connection.Open();

                var timeLocal = DateTime.Now;
                var timeUtc = DateTime.UtcNow;

                var maintenanceGetter = new WcfToolMaintenanceGetter(connection);
                var statuseGetter = new WcfToolStatusGetter(connection);

                var currentStatuses = statuseGetter.FilterByToolId(toolId);

                var hasWarnedStatus = currentStatuses.Any(s => s.StatusID == (int)ToolStatuses.MaintenanceWarning);
                // Queries the warned maintenances for all tools at local time and checks whether
                // this tool is among them.
                var isWarned = maintenanceGetter.FilterByWarnedMaintenances(timeLocal).Any(tm => tm.ToolId == toolId);

                // An update is added only on mismatch, and hasWarnedStatus doubles as the clearing
                // flag: present but no longer warned clears it, absent but warned sets it.
                if (hasWarnedStatus != isWarned)
                {
                    statuses.Add(CreateToolStatusUpdate(toolId, ToolStatuses.MaintenanceWarning, hasWarnedStatus, timeUtc));
                }

                var hasOverdueStatus = currentStatuses.Any(s => s.StatusID == (int)ToolStatuses.MaintenanceOverdue);
                var isOverdue = maintenanceGetter.FilterByOverdueMaintenances(timeLocal).Any(tm => tm.ToolId == toolId);

                if (hasOverdueStatus != isOverdue)
                {
                    statuses.Add(CreateToolStatusUpdate(toolId, ToolStatuses.MaintenanceOverdue, hasOverdueStatus, timeUtc));
                }
            }

            // Nothing is written when both statuses already match.
            if (statuses.Count > 0)
            {
                var updater = new ToolChangeLocalUpdater(new List<WcfToolChangeUpdate> { new WcfToolChangeUpdate(toolId, null, null, statuses.ToArray(), null, null, null, null, default(int?)) }, mInfo.DeviceLocation.Id, mInfo.UserDefinedFieldCache);
                updater.Execute(-1, mInfo.EventManager, mInfo.DbConnectionString, postUpdateChildTools: true);
            }
        });
    }

    /// <summary>
    /// isClearing selects removing the status rather than applying it; DateApplied takes the UTC
    /// time shared by the whole pass.
    /// </summary>
    private WcfToolStatusUpdate CreateToolStatusUpdate(int toolId, ToolStatuses statusType, bool isClearing, DateTime timeUTC)
    {
        return new WcfToolStatusUpdate(new WcfToolStatus { ToolID = toolId, DateApplied = timeUTC, StatusID = (int)statusType }, null, StatusLogReasons.None, isClearing);
    }
}

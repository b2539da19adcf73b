using System.Collections.Generic;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlGUI.Events;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools.Pockets
{
    /// <summary>
    /// Writes a changed pocket (e.g. the master tool it holds) to the device database and records it
    /// in the pending updates for the service. The events are raised separately, once the
    /// surrounding transaction has committed.
    /// </summary>
    public class PocketGuiUpdater
    {
        /// <summary>The pocket as written.</summary>
        public WcfPocket Update { get; }

        //---------------------------------------------------------------------------------------------
        public PocketGuiUpdater(WcfPocket pocket)
        {
            Update = pocket;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Writes the pocket through the log info's connection.</summary>
        public void Execute(LogInfo logInfo)
        {
            new PocketsDb(logInfo.DbConnection, true).Update(Update);
            DeviceDbSql.QueuePendingUpdate(logInfo.DbConnection, PendingUpdateTypes.PocketUpdate, Update.ID, Update.LocationID ?? 0);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Tells the listeners that these pockets changed (nothing when the list is empty).</summary>
        public static void FireEventsIndependent(IEventAggregator eventAggregator, List<int> pocketIds)
        {
            if (pocketIds.Count > 0)
            {
                eventAggregator.GetEvent<PocketUpdateEvent>().Publish(pocketIds);
            }
        }
    }
}

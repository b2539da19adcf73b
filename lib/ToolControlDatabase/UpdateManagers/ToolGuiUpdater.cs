using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Composite.Events;
using ToolControlGUI;
using ToolControlGUI.Tools;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>Tells the program about tool data that was stored.</summary>
    public static class ToolGuiUpdater
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Publishes the tool (and its kit members) as updated, and its maintenance as changed when the update carried maintenances.</summary>
        public static void FireEvents(IEventAggregator eventManager, WcfToolUpdate update)
        {
            int toolId = update.Tool?.ID ?? update.ToolID;
            var toolIds = new List<int> { toolId };
            if (update.KitTools != null)
            {
                toolIds.AddRange(update.KitTools.Select(k => k.ChildId ?? k.Id).Where(id => id > 0));
            }
            eventManager.GetEvent<ToolUpdateEvent>().Publish(toolIds.Distinct().ToList());
            if (update.ToolMaintenances != null)
            {
                eventManager.GetEvent<ToolMaintenanceUpdateEvent>().Publish(toolId);
            }
        }
    }
}

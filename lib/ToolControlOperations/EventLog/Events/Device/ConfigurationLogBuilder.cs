using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.Events.Device
{
    /// <summary>
    /// Event logs of changes to the device's hardware layout (a toolbox's drawer heights, a
    /// kiosk's doors and latches); the details name the layout or the failure.
    /// </summary>
    public static class ConfigurationLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        public static WcfEventLog Started(EventLogInfo eventInfo, string data)
        {
            return ConfigurationLog(EventLogTypes.ConfigurationStarted, eventInfo, "Configuration started", data);
        }

        //---------------------------------------------------------------------------------------------
        public static WcfEventLog Completed(EventLogInfo eventInfo, string data)
        {
            return ConfigurationLog(EventLogTypes.ConfigurationCompleted, eventInfo, "Configuration completed", data);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The configuration was cancelled or failed; data: what or why.</summary>
        public static WcfEventLog Canceled(EventLogInfo eventInfo, string data)
        {
            return ConfigurationLog(EventLogTypes.ConfigurationCanceled, eventInfo, "Configuration canceled", data);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The details of a drawer-height layout: the drawer count and each drawer's height in
        /// slots, top first, e.g. "Drawer heights (5): 2,2,3,3,4"; "Drawer heights: (none)" for no layout.
        /// </summary>
        public static string GetDrawerHeightsDataString(IEnumerable<int> drawerHeights)
        {
            List<int> heights = drawerHeights?.ToList();
            if (heights == null || heights.Count == 0)
            {
                return $"Drawer heights: {EventLog.ValueText(null)}";
            }
            return $"Drawer heights ({heights.Count}): {string.Join(",", heights)}";
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog ConfigurationLog(EventLogTypes type, EventLogInfo eventInfo, string description, string data)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, null, EventLog.WithDetails(description, data));
            log.AdditionalInformation = data;
            return log;
        }
    }
}

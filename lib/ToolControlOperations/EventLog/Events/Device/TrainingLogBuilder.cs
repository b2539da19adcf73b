using System.Globalization;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.Events.Device
{
    /// <summary>
    /// Event logs of training: a whole drawer (started, started with new tools, completed,
    /// failed; the details are the training options or the failure), single tools (pocket
    /// signatures), and corrections of a drawer image's tool rectangles.
    /// </summary>
    public static class TrainingLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        public static WcfEventLog DrawerStarted(int drawer, EventLogInfo eventInfo, string options)
        {
            return DrawerLog(EventLogTypes.TrainingDrawerStarted, drawer, eventInfo, "training started", options);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Training of the drawer started with a new foam file (new tools).</summary>
        public static WcfEventLog DrawerNewTools(int drawer, EventLogInfo eventInfo, string options)
        {
            return DrawerLog(EventLogTypes.TrainingDrawerNewTools, drawer, eventInfo, "training with new tools started", options);
        }

        //---------------------------------------------------------------------------------------------
        public static WcfEventLog DrawerCompleted(int drawer, EventLogInfo eventInfo, string options)
        {
            return DrawerLog(EventLogTypes.TrainingDrawerCompleted, drawer, eventInfo, "training completed", options);
        }

        //---------------------------------------------------------------------------------------------
        public static WcfEventLog DrawerFailed(int drawer, EventLogInfo eventInfo, string message)
        {
            return DrawerLog(EventLogTypes.TrainingDrawerFailed, drawer, eventInfo, "training failed", message);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Training of the tool in that pocket started.</summary>
        public static WcfEventLog ToolStarted(int drawer, int toolId, int pocketId, EventLogInfo eventInfo)
        {
            return ToolLog(EventLogTypes.TrainingToolStarted, drawer, toolId, pocketId, eventInfo, "training started");
        }

        //---------------------------------------------------------------------------------------------
        public static WcfEventLog ToolCompleted(int drawer, int toolId, int pocketId, EventLogInfo eventInfo)
        {
            return ToolLog(EventLogTypes.TrainingToolCompleted, drawer, toolId, pocketId, eventInfo, "training completed");
        }

        //---------------------------------------------------------------------------------------------
        public static WcfEventLog ToolFailed(int drawer, int toolId, int pocketId, EventLogInfo eventInfo)
        {
            return ToolLog(EventLogTypes.TrainingToolFailed, drawer, toolId, pocketId, eventInfo, "training failed");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The drawer's tool rectangles were rescaled by that factor (1.0 is unchanged).</summary>
        public static WcfEventLog DrawerRectanglesScaleFactorCorrected(int drawer, double scaleFactor, EventLogInfo eventInfo)
        {
            string factor = scaleFactor.ToString("0.####", CultureInfo.InvariantCulture);
            WcfEventLog log = DrawerLog(EventLogTypes.TrainingDrawerRectanglesScaleFactorCorrected, drawer, eventInfo,
                "tool rectangles rescaled", $"scale factor {factor}");
            log.NewValue = factor;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog DrawerLog(EventLogTypes type, int drawer, EventLogInfo eventInfo, string what, string details)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, null, EventLog.WithDetails($"Drawer {drawer} {what}", details));
            log.Drawer = drawer;
            log.AdditionalInformation = details;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog ToolLog(EventLogTypes type, int drawer, int toolId, int pocketId, EventLogInfo eventInfo, string what)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, null, $"Tool {toolId} in drawer {drawer} {what}");
            log.Drawer = drawer;
            log.ToolId = toolId;
            log.PocketId = pocketId;
            return log;
        }
    }
}

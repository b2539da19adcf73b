using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.Events.Device
{
    /// <summary>Event logs of changed camera settings, with the values before and after.</summary>
    public static class CalibrationLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        public static WcfEventLog TargetIntensityChanged(EventLogInfo eventInfo, string oldValue, string newValue)
        {
            return ChangeLog(EventLogTypes.CalibrationTargetIntensityChanged, eventInfo, "Camera target intensity", oldValue, newValue);
        }

        //---------------------------------------------------------------------------------------------
        public static WcfEventLog ShutterWidthChanged(EventLogInfo eventInfo, string oldValue, string newValue)
        {
            return ChangeLog(EventLogTypes.CalibrationShutterWidthChanged, eventInfo, "Camera shutter width", oldValue, newValue);
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog ChangeLog(EventLogTypes type, EventLogInfo eventInfo, string label, string oldValue, string newValue)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, null, $"{label} changed, {EventLog.FormatDataFieldForChange(oldValue, newValue)}");
            log.OldValue = oldValue;
            log.NewValue = newValue;
            return log;
        }
    }
}

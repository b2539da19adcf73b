using System;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.Events.Device
{
    /// <summary>Event logs of battery errors, one per battery (serial number and slot; slot 0 is the UPS).</summary>
    public static class BatteryLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The battery reports a charge error (time: now when none is given).</summary>
        public static WcfEventLog BatteryChargeError(DateTime? date, string serialNumber, int slot, EventLogInfo eventInfo)
        {
            return BatteryLog(EventLogTypes.BatteryChargeError, date, serialNumber, slot, eventInfo, "charge error");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The battery reports a safety error: it has failed (time: now when none is given).</summary>
        public static WcfEventLog BatteryFailedError(DateTime? date, string serialNumber, int slot, EventLogInfo eventInfo)
        {
            return BatteryLog(EventLogTypes.BatteryFailedError, date, serialNumber, slot, eventInfo, "failed (safety error)");
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog BatteryLog(EventLogTypes type, DateTime? date, string serialNumber, int slot, EventLogInfo eventInfo, string what)
        {
            string where = slot == 0 ? "UPS" : $"slot {slot}";
            WcfEventLog log = EventLog.Create(type, eventInfo, date, $"Battery {EventLog.ValueText(serialNumber)} in {where} {what}");
            log.Slot = slot;
            log.DataValue = serialNumber;
            return log;
        }
    }
}

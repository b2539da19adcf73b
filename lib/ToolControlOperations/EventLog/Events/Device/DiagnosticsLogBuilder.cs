using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.Events.Device
{
    /// <summary>
    /// Event logs of diagnostics: entering and leaving a diagnostics screen (named), a forced
    /// hardware reinitialization, antenna tests and the hard drive write-cache check.
    /// </summary>
    public static class DiagnosticsLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>A diagnostics screen was opened; the device is in diagnostics mode.</summary>
        public static WcfEventLog DiagnosticsModeStarted(EventLogInfo eventInfo, string diagnosticsName)
        {
            return DetailLog(EventLogTypes.DiagnosticsModeStarted, eventInfo, "Diagnostics mode started", diagnosticsName);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The diagnostics screen was closed; the device is back in normal mode.</summary>
        public static WcfEventLog DiagnosticsModeEnded(EventLogInfo eventInfo, string diagnosticsName)
        {
            return DetailLog(EventLogTypes.DiagnosticsModeEnded, eventInfo, "Diagnostics mode ended", diagnosticsName);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A user forced the hardware to reinitialize.</summary>
        public static WcfEventLog HardwareReinitForced(EventLogInfo eventInfo)
        {
            return EventLog.Create(EventLogTypes.DiagnosticsHardwareReinitForced, eventInfo, null, "Hardware reinitialization forced");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>An antenna test ran; result: its outcome.</summary>
        public static WcfEventLog AntennaDiagnostics(EventLogInfo eventInfo, string result)
        {
            return DetailLog(EventLogTypes.DiagnosticsAntenna, eventInfo, "Antenna diagnostics", result);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The change of the hard drive's write cache settings was launched; it takes effect at restart.</summary>
        public static WcfEventLog DeviceHardDriveCacheRepairSucceeded(EventLogInfo eventInfo)
        {
            return EventLog.Create(EventLogTypes.DiagnosticsHardDriveCacheRepairSucceeded, eventInfo, null, "Hard drive write cache settings changed, restart required");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Correcting the hard drive's write cache settings failed; condition: why.</summary>
        public static WcfEventLog DeviceHardDriveCacheRepairFailed(EventLogInfo eventInfo, string condition)
        {
            return DetailLog(EventLogTypes.DiagnosticsHardDriveCacheRepairFailed, eventInfo, "Hard drive write cache settings repair failed", condition);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A user chose to leave wrong hard drive write cache settings as they are.</summary>
        public static WcfEventLog DeviceHardDriveCacheIgnored(EventLogInfo eventInfo)
        {
            return EventLog.Create(EventLogTypes.DiagnosticsHardDriveCacheIgnored, eventInfo, null, "Hard drive write cache settings warning ignored");
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog DetailLog(EventLogTypes type, EventLogInfo eventInfo, string description, string details)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, null, EventLog.WithDetails(description, details));
            log.AdditionalInformation = details;
            return log;
        }
    }
}

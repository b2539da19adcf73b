using System.Globalization;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.EventLog.DbChange
{
    /// <summary>Event logs of device parameters changed on the device, with the values before and after.</summary>
    public static class ParameterLogBuilder
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The tag the RFID antenna test looks for changed.</summary>
        public static WcfEventLog RFIDDiagnosticTagChanged(EventLogInfo eventInfo, string oldTag, string newTag)
        {
            return ChangeLog(EventLogTypes.ParameterRfidDiagnosticTagChanged, eventInfo, "RFID diagnostic tag", oldTag, newTag);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The RFID read time changed (whole seconds).</summary>
        public static WcfEventLog RFIDReadTimeChanged(EventLogInfo eventInfo, int oldSeconds, int newSeconds)
        {
            return ChangeLog(EventLogTypes.ParameterRfidReadTimeChanged, eventInfo, "RFID read time (s)",
                oldSeconds.ToString(CultureInfo.InvariantCulture), newSeconds.ToString(CultureInfo.InvariantCulture));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>An RFID reader port's settings changed; changes: the port and each changed value, e.g. "P2: Rx: -60 -> -55".</summary>
        public static WcfEventLog RFIDReaderSettingsChanged(EventLogInfo eventInfo, string changes)
        {
            WcfEventLog log = EventLog.Create(EventLogTypes.ParameterRfidReaderSettingsChanged, eventInfo, null,
                EventLog.WithDetails("RFID reader settings changed", changes));
            log.AdditionalInformation = changes;
            return log;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The device id of the secondary badge scanner changed (none: not set).</summary>
        public static WcfEventLog SecondaryBadgeScannerIdChanged(EventLogInfo eventInfo, int? oldId, int? newId)
        {
            return ChangeLog(EventLogTypes.ParameterSecondaryBadgeScannerIdChanged, eventInfo, "Secondary badge scanner id",
                oldId?.ToString(CultureInfo.InvariantCulture), newId?.ToString(CultureInfo.InvariantCulture));
        }

        //---------------------------------------------------------------------------------------------
        private static WcfEventLog ChangeLog(EventLogTypes type, EventLogInfo eventInfo, string label, string oldValue, string newValue)
        {
            WcfEventLog log = EventLog.Create(type, eventInfo, null, EventLog.FormatDataFieldForChangeWithLabel(label + " changed", oldValue, newValue));
            log.OldValue = oldValue;
            log.NewValue = newValue;
            return log;
        }
    }
}

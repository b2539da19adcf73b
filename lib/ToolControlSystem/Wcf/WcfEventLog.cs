using System;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One entry of the device's event log, which the device queues (table EventLog) and uploads to
    /// the service in batches. The builders of ToolControlOperations.EventLog fill it: what
    /// happened (category, type, description), when, where and in which session (from
    /// EventLogInfo), and the ids and values the event concerns; members an event does not
    /// concern stay null.
    /// </summary>
    [DataContract]
    public class WcfEventLog
    {
        /// <summary>The row of the entry in the device's EventLog queue; 0 until saved.</summary>
        [DataMember] public int ID { get; set; }
        /// <summary>The kind of event: the hundreds of <see cref="Type"/>.</summary>
        [DataMember] public EventLogCategories Category { get; set; }
        /// <summary>The event; its number is stable (category * 100 + event).</summary>
        [DataMember] public EventLogTypes Type { get; set; }
        /// <summary>When the event happened (UTC).</summary>
        [DataMember] public DateTime EventTime { get; set; }
        /// <summary>What happened, in words.</summary>
        [DataMember] public string Description { get; set; }
        /// <summary>Details the caller gave (a reason, options, a result), if any.</summary>
        [DataMember] public string AdditionalInformation { get; set; }

        /// <summary>The device's location.</summary>
        [DataMember] public int DeviceLocationId { get; set; }
        /// <summary>The device location's administrative parent.</summary>
        [DataMember] public int DeviceParentLocationId { get; set; }
        /// <summary>The session open when the event happened; null between sessions.</summary>
        [DataMember] public int? SessionId { get; set; }
        /// <summary>The parent of the session's work location.</summary>
        [DataMember] public int? WorkLocationParentId { get; set; }
        /// <summary>The work location the session's user chose.</summary>
        [DataMember] public int? WorkLocationId { get; set; }
        /// <summary>The generic location the session's user chose.</summary>
        [DataMember] public int? LocationGenericId { get; set; }
        /// <summary>The work order the session's user entered.</summary>
        [DataMember] public string WorkOrder { get; set; }

        /// <summary>The employee the event is about (who logged in, was refused, audited, shut down…).</summary>
        [DataMember] public int? EmployeeId { get; set; }
        /// <summary>The drawer the event happened at, if any.</summary>
        [DataMember] public int? Drawer { get; set; }
        /// <summary>The pocket the event happened at, if any.</summary>
        [DataMember] public int? PocketId { get; set; }
        /// <summary>The slot (battery slot; 0 for the UPS) the event happened at, if any.</summary>
        [DataMember] public int? Slot { get; set; }

        /// <summary>The tool the event is about.</summary>
        [DataMember] public int? ToolId { get; set; }
        /// <summary>The tool's home location.</summary>
        [DataMember] public int? HomeLocationId { get; set; }
        /// <summary>The location that holds the tool's home location (where the tool is issued from).</summary>
        [DataMember] public int? HomeParentLocationId { get; set; }
        /// <summary>The employee the tool was issued to.</summary>
        [DataMember] public int? IssuedEmployeeId { get; set; }
        /// <summary>The work location the tool was issued to.</summary>
        [DataMember] public int? IssuedLocationId { get; set; }
        /// <summary>The generic location the tool was issued to.</summary>
        [DataMember] public int? IssuedLocationGenericId { get; set; }
        /// <summary>The work order the tool was issued for.</summary>
        [DataMember] public string IssuedWorkOrder { get; set; }
        /// <summary>The location that holds the tool's issued location: where it was last known to be.</summary>
        [DataMember] public int? LastKnownLocationId { get; set; }
        /// <summary>Another tool the event involves (the owner of a conflicting value).</summary>
        [DataMember] public int? RelatedToolId { get; set; }
        /// <summary>The tool status the event is about.</summary>
        [DataMember] public int? StatusId { get; set; }
        /// <summary>The tool in process (kiosk pickup) the event is about.</summary>
        [DataMember] public int? ToolInProcessId { get; set; }
        /// <summary>The tracking id of the tool in process.</summary>
        [DataMember] public int? TrackingId { get; set; }
        /// <summary>The audit type the event belongs to.</summary>
        [DataMember] public int? AuditTypeId { get; set; }

        /// <summary>What <see cref="DataValue"/> holds or came from (e.g. the reader a credential was scanned at).</summary>
        [DataMember] public int? DataId { get; set; }
        /// <summary>A value the event carries: a scanned credential, a serial number, a tag, an image title.</summary>
        [DataMember] public string DataValue { get; set; }
        /// <summary>A changed setting's value before the change.</summary>
        [DataMember] public string OldValue { get; set; }
        /// <summary>A changed setting's value after the change.</summary>
        [DataMember] public string NewValue { get; set; }
    }
}

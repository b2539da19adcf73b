using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>The schedule of one maintenance (of the tool's part number) for one tool: when it is next due.</summary>
    [DataContract]
    public class WcfToolMaintenance
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int ToolId { get; set; }
        [DataMember] public int MasterMaintenanceId { get; set; }
        /// <summary>When the maintenance is next due (UTC).</summary>
        [DataMember] public DateTime? NextDue { get; set; }
    }
}

using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One issue of a tool: who holds it, where and for what it was taken, and since when. A tool
    /// issued to several employees (a quantity tool) has one record each.
    /// </summary>
    [DataContract]
    public class WcfIssuedTool
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int ToolId { get; set; }
        [DataMember] public int EmployeeId { get; set; }
        [DataMember] public int? LocationId { get; set; }
        [DataMember] public int? GenericId { get; set; }
        [DataMember] public string WorkOrder { get; set; }
        /// <summary>The tool the issue was logged against; the tool itself unless it was issued as part of another.</summary>
        [DataMember] public int LoggingToolId { get; set; }
        [DataMember] public decimal Quantity { get; set; }
        /// <summary>When the tool was issued (UTC).</summary>
        [DataMember] public DateTime DateIssued { get; set; }
    }
}

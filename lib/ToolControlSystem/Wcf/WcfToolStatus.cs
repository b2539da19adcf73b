using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A status a tool holds: its type, who set it and when, and an optional number (e.g. an employee ID).</summary>
    [DataContract]
    public class WcfToolStatus
    {
        [DataMember] public int ToolID { get; set; }
        /// <summary>The status type ID; see ToolStatuses.</summary>
        [DataMember] public int StatusID { get; set; }
        [DataMember] public int? EmployeeID { get; set; }
        /// <summary>When the status was applied (UTC).</summary>
        [DataMember] public DateTime DateApplied { get; set; }
        [DataMember] public int? Info { get; set; }
    }
}

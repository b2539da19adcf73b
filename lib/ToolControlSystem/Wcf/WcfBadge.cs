using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A temporary badge credential of an employee, valid until it expires.</summary>
    [DataContract]
    public class WcfBadge
    {
        [DataMember] public string Badge { get; set; }
        /// <summary>When the badge stops being accepted (UTC); null never expires.</summary>
        [DataMember] public DateTime? Expires { get; set; }
    }
}

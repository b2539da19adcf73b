using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>An issue or return of a tool within one tool change: how much is issued to whom, and how much comes back.</summary>
    [DataContract]
    public class WcfIssuedToolChange
    {
        /// <summary>The employee the tool is issued to.</summary>
        [DataMember] public int EmployeeId { get; set; }
        /// <summary>The location the tool is issued at.</summary>
        [DataMember] public int? LocationId { get; set; }
        [DataMember] public decimal QuantityToIssue { get; set; }
        [DataMember] public decimal QuantityToReturn { get; set; }
    }
}

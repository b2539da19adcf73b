using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>The master record of a part number: description, issue behavior and the verifications its tools need.</summary>
    [DataContract]
    public class WcfMasterTool
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string PartNumber { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public IssueBehavior IssueBehavior { get; set; }
        [DataMember] public int? IssueUnit { get; set; }
        /// <summary>The verification asked for when a tool is issued, if any.</summary>
        [DataMember] public int? IssueVerify { get; set; }
        /// <summary>The verification asked for when a tool is returned, if any.</summary>
        [DataMember] public int? ReturnVerify { get; set; }
    }
}

using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>A kind of audit offered at a location: which tools it confirms and how.</summary>
    [DataContract]
    public class WcfAuditType
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public AuditToolTypes ToolType { get; set; }
        [DataMember] public AuditConfirmationTypes ConfirmationType { get; set; }
        /// <summary>True when closing the device counts as confirming the last prompt.</summary>
        [DataMember] public bool AssumeConfirm { get; set; }
        /// <summary>True when a second auditor must scan a badge as well.</summary>
        [DataMember] public bool DualUser { get; set; }
        /// <summary>The instructions shown to the auditor; empty when there are none.</summary>
        [DataMember] public string CustomText { get; set; }

        /// <summary>The name the audit type is listed under.</summary>
        public string DisplayName => Name;

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Audit type {Id} ({Name}): ToolType {ToolType}, ConfirmationType {ConfirmationType}, AssumeConfirm {AssumeConfirm}, DualUser {DualUser}";
        }
    }
}

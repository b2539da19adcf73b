using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The part number of a tool being created: an existing default tool and master tool by ID, or
    /// (IDs -1) a new one made from the part number, description and issue behavior.
    /// </summary>
    [DataContract]
    public class WcfNewToolMasterInfo
    {
        [DataMember] public int DefaultToolId { get; set; }
        [DataMember] public string PartNumber { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int MasterToolId { get; set; }
        [DataMember] public IssueBehavior IssueBehavior { get; set; }
        [DataMember] public int? IssueUnit { get; set; }

        //---------------------------------------------------------------------------------------------
        public WcfNewToolMasterInfo(int defaultToolId, string partNumber, string description, int masterToolId, IssueBehavior issueBehavior, int? issueUnit)
        {
            DefaultToolId = defaultToolId;
            PartNumber = partNumber;
            Description = description;
            MasterToolId = masterToolId;
            IssueBehavior = issueBehavior;
            IssueUnit = issueUnit;
        }
    }
}

using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>A part number as the device knows it, pointing at the master tool it defaults to.</summary>
    [DataContract]
    public class WcfDefaultTool
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string PartNumber { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int MasterIdDefault { get; set; }
        [DataMember] public IssueBehavior IssueBehavior { get; set; }

        //---------------------------------------------------------------------------------------------
        public WcfDefaultTool(int id, string partNumber, string description, int masterIdDefault, IssueBehavior issueBehavior)
        {
            Id = id;
            PartNumber = partNumber;
            Description = description;
            MasterIdDefault = masterIdDefault;
            IssueBehavior = issueBehavior;
        }
    }
}

using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>One member of a kit: the kit (parent) tool, the member (child) tool, and the top kit of the chain.</summary>
    [DataContract]
    public class WcfToolsParentChild
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int ParentId { get; set; }
        [DataMember] public int? ChildId { get; set; }
        [DataMember] public int? TopParentId { get; set; }
        [DataMember] public int? LocationGenericsId { get; set; }
    }
}

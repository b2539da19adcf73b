using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>Two ids whose relation is asked about, e.g. an ancestor (Id1) and a descendant (Id2) location.</summary>
    [DataContract]
    public class WcfIdRelation
    {
        [DataMember] public int Id1 { get; set; }
        [DataMember] public int Id2 { get; set; }
    }
}

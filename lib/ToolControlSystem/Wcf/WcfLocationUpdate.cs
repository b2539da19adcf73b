using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A location with the id of its parent in the location tree, as the service takes it.</summary>
    [DataContract]
    public class WcfLocationUpdate
    {
        [DataMember] public WcfLocation Location { get; set; }
        [DataMember] public int ParentId { get; set; }
    }
}

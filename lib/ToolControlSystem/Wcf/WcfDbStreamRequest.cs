using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>Asks the service's stream for the records of one kind, narrowed by a key (e.g. a location id).</summary>
    [DataContract]
    public class WcfDbStreamRequest
    {
        [DataMember] public DbStreamDataTypes DataType { get; set; }
        [DataMember] public int DataKey { get; set; }
    }
}

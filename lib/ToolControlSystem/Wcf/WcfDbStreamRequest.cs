using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Asks the service's stream for the records of one kind, narrowed by a key (e.g. a location
    /// id; 0 for all records of the kind) and, for the kinds that need one, a second key.
    /// </summary>
    [DataContract]
    public class WcfDbStreamRequest
    {
        [DataMember] public DbStreamDataTypes DataType { get; set; }
        [DataMember] public int DataKey { get; set; }
        [DataMember] public int DataKey2 { get; set; }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"{DataType} ({DataKey}, {DataKey2})";
        }
    }
}

using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>A field the customer added to the records of one target, e.g. a toolbox tool.</summary>
    [DataContract]
    public class WcfUserDefinedField
    {
        [DataMember] public int ID { get; set; }
        [DataMember] public UserDefinedFieldTargets Target { get; set; }
        [DataMember] public string Name { get; set; }
    }
}

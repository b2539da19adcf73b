using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A kind of status a tool can be given (e.g. missing, broken).</summary>
    [DataContract]
    public class WcfStatusType
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
    }
}

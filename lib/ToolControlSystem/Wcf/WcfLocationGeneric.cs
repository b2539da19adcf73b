using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A generic work location (e.g. a position on an aircraft) chosen with a work location at log in.</summary>
    [DataContract]
    public class WcfLocationGeneric
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
    }
}

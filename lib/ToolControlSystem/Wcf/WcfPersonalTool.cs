using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A tool an employee owns personally, handled by the kiosk like a tool.</summary>
    [DataContract]
    public class WcfPersonalTool
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string PartNumber { get; set; }
        [DataMember] public string Description { get; set; }
    }
}

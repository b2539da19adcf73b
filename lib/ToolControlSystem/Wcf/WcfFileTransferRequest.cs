using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>A file the device and the service move between them: its kind and what names it.</summary>
    [DataContract]
    public class WcfFileTransferRequest
    {
        [DataMember] public FileTypes Type { get; set; }
        [DataMember] public string FileName { get; set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public int TypeIndex { get; set; }
    }
}

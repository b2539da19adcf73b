using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A device record the device sends to the service (for example after it reconnected).</summary>
    [DataContract]
    public class WcfDeviceUpdate
    {
        [DataMember] public WcfDevice Device { get; set; }
    }
}

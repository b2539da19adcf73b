using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>What the service says of itself when a device connects (IDeviceService.GetServiceInfo).</summary>
    [DataContract]
    public class WcfServiceInfo
    {
        /// <summary>The service's name, as shown on the devices.</summary>
        [DataMember] public string ServiceName { get; set; }
        /// <summary>The software version the service runs (and its devices must run).</summary>
        [DataMember] public string SoftwareVersion { get; set; }
    }
}

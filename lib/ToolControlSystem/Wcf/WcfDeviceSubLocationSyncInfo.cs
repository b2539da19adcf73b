using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>The sub-locations below a joining device's location, sent to the service and answered with their service ids.</summary>
    [DataContract]
    public class WcfDeviceSubLocationSyncInfo
    {
        [DataMember] public int LocationId { get; set; }
        [DataMember] public List<WcfDeviceLocationSyncInfo> SubLocations { get; set; }
    }
}

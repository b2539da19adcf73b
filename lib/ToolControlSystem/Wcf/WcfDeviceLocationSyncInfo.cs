using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One sub-location of a joining device: its local id and local parent, and the location as the
    /// service should hold it. In the service's answer the location carries the service's id, and
    /// the flags tell whether its tag or customer id is already used on the service.
    /// </summary>
    [DataContract]
    public class WcfDeviceLocationSyncInfo
    {
        [DataMember] public int LocalLocationId { get; set; }
        [DataMember] public int LocalParentId { get; set; }
        [DataMember] public WcfLocationUpdate LocationUpdate { get; set; }
        [DataMember] public bool TagConflict { get; set; }
        [DataMember] public bool CustomerIdConflict { get; set; }
    }
}

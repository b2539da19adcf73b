using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A part number (default tool) of a device joining a service: the device's record, the record
    /// under its new local id, and the master tool it points at.
    /// </summary>
    [DataContract]
    public class WcfDevicePartNumberSyncInfo
    {
        [DataMember] public WcfDefaultTool DeviceDefaultTool { get; set; }
        [DataMember] public WcfDefaultTool ServiceDefaultTool { get; set; }
        [DataMember] public WcfMasterToolUpdate MasterToolUpdate { get; set; }
    }
}

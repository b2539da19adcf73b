using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A device of the site, one row of the Devices table keyed by serial number: the location it is
    /// inventoried as, the tool that stands for it, and what it reports about its equipment.
    /// </summary>
    [DataContract]
    public class WcfDevice
    {
        [DataMember] public string SerialNumber { get; set; }
        /// <summary>The location that is this device (its drawers, pockets and tools hang below it).</summary>
        [DataMember] public int InventoryLocationId { get; set; }
        /// <summary>The tool record that stands for the device itself; its statuses show the device's state.</summary>
        [DataMember] public int? ToolId { get; set; }
        [DataMember] public bool Locked { get; set; }
        /// <summary>UTC time the device last reached the service.</summary>
        [DataMember] public DateTime? LastConnect { get; set; }
        /// <summary>Tolerance the tool detection uses when it compares pocket signatures.</summary>
        [DataMember] public int DetectionTolerance { get; set; }
        [DataMember] public string PcInformation { get; set; }
        [DataMember] public string OsInformation { get; set; }
        [DataMember] public string HwInformation { get; set; }
    }
}

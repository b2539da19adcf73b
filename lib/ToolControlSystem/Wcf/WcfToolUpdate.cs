using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The data of one tool exchanged with the service: the tool record and, where set, its issue,
    /// maintenances, statuses, kit members, pocket and quantity.
    /// </summary>
    [DataContract]
    public class WcfToolUpdate
    {
        [DataMember] public int ToolID { get; set; }
        [DataMember] public WcfTool Tool { get; set; }
        /// <summary>True when <see cref="IssuedTool"/> is to be applied (null then means not issued).</summary>
        [DataMember] public bool UpdateIssuedTool { get; set; }
        [DataMember] public WcfIssuedTool IssuedTool { get; set; }
        [DataMember] public WcfToolMaintenance[] ToolMaintenances { get; set; }
        [DataMember] public WcfToolStatus[] ToolStatuses { get; set; }
        [DataMember] public WcfToolsParentChild[] KitTools { get; set; }
        /// <summary>The tool's pocket, -1 for none; null when not part of the update.</summary>
        [DataMember] public int? PocketIdUpdate { get; set; }
        [DataMember] public decimal? QuantityUpdate { get; set; }
    }
}

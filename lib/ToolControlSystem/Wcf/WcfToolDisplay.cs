using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool with what the screens show of it: its master tool, pocket, issues, statuses and
    /// maintenances. The display classes of the device are built from it.
    /// </summary>
    [DataContract]
    public class WcfToolDisplay
    {
        [DataMember] public WcfTool Tool { get; set; }
        [DataMember] public WcfMasterTool MasterTool { get; set; }
        [DataMember] public WcfPocket Pocket { get; set; }
        [DataMember] public WcfIssuedTool[] IssuedTools { get; set; }
        [DataMember] public WcfToolStatus[] ToolStatuses { get; set; }
        [DataMember] public WcfToolMaintenance[] ToolMaintenances { get; set; }
    }
}

using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A change made to one tool at the device: the new tool record, its issue or return, status
    /// changes, maintenance records, kit members, a new pocket, and event logs to save with it. A
    /// new tool has <see cref="Id"/> -1 and comes with <see cref="NewToolMasterInfo"/>.
    /// </summary>
    [DataContract]
    public class WcfToolChangeUpdate
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public WcfTool Tool { get; set; }
        [DataMember] public WcfIssuedToolChange IssuedToolChange { get; set; }
        [DataMember] public WcfToolStatusUpdate[] ToolStatusChanges { get; set; }
        [DataMember] public WcfToolMaintenance[] ToolMaintenanceChanges { get; set; }
        [DataMember] public WcfNewToolMasterInfo NewToolMasterInfo { get; set; }
        [DataMember] public WcfEventLog[] IncludedEventLogs { get; set; }
        [DataMember] public WcfToolsParentChild[] KitTools { get; set; }
        /// <summary>The pocket the tool moves to, -1 for none; null when it does not move.</summary>
        [DataMember] public int? NewPocketId { get; set; }

        //---------------------------------------------------------------------------------------------
        public WcfToolChangeUpdate(int id, WcfTool tool = null, WcfIssuedToolChange issuedToolChange = null,
            WcfToolStatusUpdate[] statusUpdates = null, WcfToolMaintenance[] maintenanceChanges = null,
            WcfNewToolMasterInfo newToolMasterInfo = null, WcfEventLog[] includedEventLogs = null,
            WcfToolsParentChild[] kitTools = null, int? newPocketId = null)
        {
            Id = id;
            Tool = tool;
            IssuedToolChange = issuedToolChange;
            ToolStatusChanges = statusUpdates ?? new WcfToolStatusUpdate[0];
            ToolMaintenanceChanges = maintenanceChanges;
            NewToolMasterInfo = newToolMasterInfo;
            IncludedEventLogs = includedEventLogs ?? new WcfEventLog[0];
            KitTools = kitTools;
            NewPocketId = newPocketId;
        }
    }
}

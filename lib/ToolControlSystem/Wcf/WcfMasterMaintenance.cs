using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A maintenance the tools of one part number need, and how many days before it is due the tools are warned.</summary>
    [DataContract]
    public class WcfMasterMaintenance
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int MasterToolId { get; set; }
        [DataMember] public int MaintenanceTypeId { get; set; }
        [DataMember] public int WarningDays { get; set; }
    }
}

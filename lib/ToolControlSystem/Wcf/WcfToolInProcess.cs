using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A tool (or personal tool) on its way through the kiosk: dropped off in a compartment, in a
    /// tracking bag, waiting to be picked up or delivered to an employee.
    /// </summary>
    [DataContract]
    public class WcfToolInProcess
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int? ToolID { get; set; }
        [DataMember] public int? PersonalToolID { get; set; }
        [DataMember] public int? Compartment { get; set; }
        [DataMember] public int? TrackingID { get; set; }
        /// <summary>The employee the tool is delivered to; null when it waits for pick-up.</summary>
        [DataMember] public int? DestEmpId { get; set; }
        [DataMember] public string DestEmpDisplayName { get; set; }
        /// <summary>The location the tool is delivered to; null when it waits for pick-up.</summary>
        [DataMember] public int? DestLocationId { get; set; }
        /// <summary>The employee responsible for the tool while it is in process (e.g. the courier).</summary>
        [DataMember] public int? RespEmpId { get; set; }
    }
}

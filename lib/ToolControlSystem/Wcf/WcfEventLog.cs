using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One entry of the device's event log, which the device queues (table EventLog) and uploads to
    /// the service in batches.
    /// </summary>
    [DataContract]
    public class WcfEventLog
    {
        /// <summary>The row of the entry in the device's EventLog queue; 0 until saved.</summary>
        [DataMember] public int ID { get; set; }
        /// <summary>The drawer the event happened at, if any.</summary>
        [DataMember] public int? Drawer { get; set; }
    }
}

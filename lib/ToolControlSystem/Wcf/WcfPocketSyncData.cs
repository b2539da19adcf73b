using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A pocket and its region on the way to a service: the objects as they will be stored, and the
    /// ids they have locally now (the objects may have been given new local ids).
    /// </summary>
    [DataContract]
    public class WcfPocketSyncData
    {
        [DataMember] public int LocalPocketID { get; set; }
        [DataMember] public WcfPocket Pocket { get; set; }
        [DataMember] public int LocalRoiID { get; set; }
        [DataMember] public WcfRoi Roi { get; set; }
    }
}

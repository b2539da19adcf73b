using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A tracking bag waiting at a kiosk, with the tools in process it holds.</summary>
    [DataContract]
    public class WcfTrackingBag
    {
        /// <summary>The tracking tag on the bag.</summary>
        [DataMember] public string BagTag { get; set; }
        [DataMember] public List<WcfToolInProcess> ToolsInProcess { get; set; } = new List<WcfToolInProcess>();
    }
}

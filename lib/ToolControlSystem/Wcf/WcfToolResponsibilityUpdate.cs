using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A move of tools to this device's responsibility: the tools and their new home location.</summary>
    [DataContract]
    public class WcfToolResponsibilityUpdate
    {
        [DataMember] public List<int> ToolIds { get; set; }
        [DataMember] public int NewHomeLocationId { get; set; }
        /// <summary>True when the tools come to this device (rather than leave it).</summary>
        [DataMember] public bool ToDevice { get; set; }

        //---------------------------------------------------------------------------------------------
        public WcfToolResponsibilityUpdate(List<int> toolIds, int newHomeLocationId, bool toDevice)
        {
            ToolIds = toolIds;
            NewHomeLocationId = newHomeLocationId;
            ToDevice = toDevice;
        }
    }
}

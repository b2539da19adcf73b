using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>A location of the location tree: a device, a tool, an employee or an administrative node.</summary>
    [DataContract]
    public class WcfLocation
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public LocationTypes LocationType { get; set; }
        /// <summary>The customer's own name for the location (an alias); null when none.</summary>
        [DataMember] public string CustomerId { get; set; }
        /// <summary>The employee to contact about the location; null when none.</summary>
        [DataMember] public int? ContactId { get; set; }
        [DataMember] public bool Deactivated { get; set; }
        /// <summary>The location it sits under, as the service sends it; null at the root or when not sent.</summary>
        [DataMember] public int? ParentId { get; set; }

        //---------------------------------------------------------------------------------------------
        public WcfLocation(LocationTypes locationType)
        {
            LocationType = locationType;
        }
    }
}

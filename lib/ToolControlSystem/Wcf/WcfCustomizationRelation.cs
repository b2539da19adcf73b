using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Makes a customization the default of an employee or of a location (which of the two depends
    /// on the list it comes in).
    /// </summary>
    [DataContract]
    public class WcfCustomizationRelation
    {
        [DataMember] public int CustomizationId { get; set; }
        /// <summary>The employee or location id.</summary>
        [DataMember] public int RelatedId { get; set; }
    }
}

using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A customization of the screens defined on the service, one row of the Customizations table.</summary>
    [DataContract]
    public class WcfCustomization
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        /// <summary>The customization's settings, as the service serialized them.</summary>
        [DataMember] public string Data { get; set; }
    }
}

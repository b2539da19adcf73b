using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>One entry of a kit template: a part number that a kit of a master tool holds.</summary>
    [DataContract]
    public class WcfMasterToolParentChild
    {
    }
}

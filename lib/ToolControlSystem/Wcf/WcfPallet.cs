using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A pallet relation: a tool pocket that sits on the pallet in the pallet pocket, at the
    /// device's location.
    /// </summary>
    [DataContract]
    public class WcfPallet
    {
        [DataMember] public int PalletPocketID { get; set; }
        [DataMember] public int ToolPocketID { get; set; }
        [DataMember] public int? LocationID { get; set; }
    }
}

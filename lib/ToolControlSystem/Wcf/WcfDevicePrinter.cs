using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>One printer assignment of the station: the printer type and the printer's name.</summary>
    [DataContract]
    public class WcfDevicePrinter
    {
        /// <summary>The printer type, as a number.</summary>
        [DataMember] public int Id { get; set; }
        /// <summary>The printer's name in Windows.</summary>
        [DataMember] public string DisplayName { get; set; }
    }
}

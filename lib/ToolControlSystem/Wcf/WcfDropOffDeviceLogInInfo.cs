using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>Who is logged in at a tool kiosk, with the device configuration and the employee's permissions there.</summary>
    [DataContract]
    public class WcfDropOffDeviceLogInInfo
    {
        [DataMember] public WcfEmployee Employee { get; set; }
        [DataMember] public WcfConfig Configuration { get; set; }
        /// <summary>The employee's combined permissions at the device, indexed by the Permissions value.</summary>
        [DataMember] public bool[] Permissions { get; set; }
    }
}

using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>Carried by the kiosk-info-updated event; no member is read by the device yet.</summary>
    [DataContract]
    public class WcfKioskInfo
    {
    }
}

using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A log-in session at a device, as reported to the service.</summary>
    [DataContract]
    public class WcfSession
    {
        [DataMember] public int LocationId { get; set; }
        [DataMember] public int SessionId { get; set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public string TimeStamp { get; set; }

        //---------------------------------------------------------------------------------------------
        public WcfSession(int locationId, int sessionId, string serialNumber, string timeStamp)
        {
            LocationId = locationId;
            SessionId = sessionId;
            SerialNumber = serialNumber;
            TimeStamp = timeStamp;
        }
    }
}

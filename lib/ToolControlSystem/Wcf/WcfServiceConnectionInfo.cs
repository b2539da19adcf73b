using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The service's answer to a device connecting or joining: the software version its devices
    /// must run and the port of its file channel (IFileStreamService).
    /// </summary>
    [DataContract]
    public class WcfServiceConnectionInfo
    {
        [DataMember] public string SoftwareVersion { get; set; }
        [DataMember] public int StreamingPort { get; set; }
    }
}

using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>The history of one tool-in-process record (drop-off, pick-up, delivery), as the service streams it.</summary>
    [DataContract]
    public class WcfToolProcessHistory
    {
    }
}

using System;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The trained signature of one pocket: the serialized PocketSignature (JSON), how it was
    /// trained and when (UTC).
    /// </summary>
    [DataContract]
    public class WcfPocketSignature
    {
        [DataMember] public int PocketID { get; set; }
        [DataMember] public PocketTrainingTypes TrainingType { get; set; }
        [DataMember] public string Signature { get; set; }
        [DataMember] public DateTime TimeUpdated { get; set; }
    }
}

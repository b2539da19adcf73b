using System;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One device parameter with its slots, as stored in the DeviceParameters table and as backed up
    /// to (and restored from) the service.
    /// </summary>
    [DataContract]
    public class WcfParameter
    {
        [DataMember] public ParameterNamesDevice Name { get; set; }
        [DataMember] public string StringValue { get; set; }
        [DataMember] public DateTime? DateTimeValue { get; set; }
        [DataMember] public int? IntValue { get; set; }
        [DataMember] public double? DoubleValue { get; set; }
        [DataMember] public bool? BoolValue { get; set; }
    }
}

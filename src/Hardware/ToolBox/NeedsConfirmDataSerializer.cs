/*
 * Converts NeedsConfirmData to and from compact JSON with Json.NET, using the short keys SU and
 * IU; for example, ids 5 and 7 become {"SU":5,"IU":7} with no whitespace.
 */
using Newtonsoft.Json;

namespace ToolControlDevice.Hardware.Toolbox
{
    public static class NeedsConfirmDataSerializer
    {
        public static NeedsConfirmData DeserializeFromString(string serialized)
        {
            return JsonConvert.DeserializeObject<NeedsConfirmData>(serialized);
        }

        public static string SerializeToString(NeedsConfirmData data)
        {
            return JsonConvert.SerializeObject(data, Formatting.None);
        }
    }

    [System.Serializable]
    public class NeedsConfirmData
    {
        [JsonProperty("SU")]
        public int SetForUserEmployeeId { get; set; }

        [JsonProperty("IU")]
        public int IssuedToEmployeeId { get; set; }
    }
}

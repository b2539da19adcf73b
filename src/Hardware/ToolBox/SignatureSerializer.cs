/*
 * Converts pocket signatures to and from JSON. Deserializing also attaches a new
 * PocketDetectionCache for the given pocket ID, because the cache is not part of the JSON.
 */
using Newtonsoft.Json;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    public static class SignatureSerializer
    {
        public static PocketSignature DeserializeFromString(string serialized, int pocketId)
        {
            PocketSignature sig = JsonConvert.DeserializeObject<PocketSignature>(serialized);
            sig.Cache = new PocketDetectionCache(pocketId);
            return sig;
        }

        public static string SerializeToString(PocketSignature signature)
        {
            return JsonConvert.SerializeObject(signature);
        }
    }
}

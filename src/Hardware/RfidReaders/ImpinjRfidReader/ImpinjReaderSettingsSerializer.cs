using Newtonsoft.Json;

namespace ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader
{
    /// <summary>
    /// Turns <see cref="ImpinjReaderSettings"/> into the string stored as the device parameter
    /// RfidReaderConfig (JSON) and back.
    /// </summary>
    public static class ImpinjReaderSettingsSerializer
    {
        /// <summary>The settings in the string; throws on text that is not such settings.</summary>
        public static ImpinjReaderSettings DeserializeFromString(string serialized)
        {
            var settings = JsonConvert.DeserializeObject<ImpinjReaderSettings>(serialized);
            if (settings == null)
                throw new JsonSerializationException("No Impinj reader settings in: " + serialized);
            if (settings.AntennaSettings == null)
                settings.AntennaSettings = new System.Collections.Generic.List<ImpinjAntennaSettings>();
            return settings;
        }

        //-----------------------------------------------------------------------------------------
        public static string SerializeToString(ImpinjReaderSettings settings)
        {
            return JsonConvert.SerializeObject(settings, Formatting.None);
        }
    }
}

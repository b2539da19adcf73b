using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ToolControlDevice.Hardware.RfidReaders.ThingMagicReader
{
	/// <summary>
	/// Turns <see cref="RfidConfigSettings"/> into the configuration string of the ThingMagic
	/// reader wrapper (JSON, enum values by name) and back.
	/// </summary>
	public static class ThingMagicReaderSettingsSerializer
	{
		private static readonly JsonSerializerSettings mSettings = new JsonSerializerSettings
		{
			Converters = { new StringEnumConverter() },
			Formatting = Formatting.None,
		};

		//-----------------------------------------------------------------------------------------
		/// <summary>The settings in the string; a null or empty string gives the defaults.</summary>
		public static RfidConfigSettings DeserializeFromString(string serialized)
		{
			if (string.IsNullOrWhiteSpace(serialized))
				return new RfidConfigSettings();
			return JsonConvert.DeserializeObject<RfidConfigSettings>(serialized, mSettings);
		}

		//-----------------------------------------------------------------------------------------
		public static string SerializeToString(RfidConfigSettings settings)
		{
			return JsonConvert.SerializeObject(settings, mSettings);
		}
	}
}

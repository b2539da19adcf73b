using ThingMagic.Gen2;

namespace ToolControlDevice.Hardware.RfidReaders.ThingMagicReader
{
	/// <summary>
	/// The settings of the locker's ThingMagic reader: read power, the Gen2 air-protocol values,
	/// the antenna ports to read with and the default scan time. The reader wrapper takes them as
	/// a string made by <see cref="ThingMagicReaderSettingsSerializer"/>.
	/// </summary>
	public class RfidConfigSettings
	{
		/// <summary>Read power in centi-dBm (3000 = 30 dBm).</summary>
		public int ReadPower { get; set; } = 3000;

		public Session Session { get; set; } = Session.S1;

		public Tari Tari { get; set; } = Tari.TARI_25US;

		public LinkFrequency LinkFrequency { get; set; } = LinkFrequency.LINK250KHZ;

		/// <summary>When set the reader adapts the Gen2 Q value; else it keeps <see cref="StaticQ"/>.</summary>
		public bool UseDynamicQ { get; set; } = true;

		public int StaticQ { get; set; } = 7;

		public TagEncoding TagEncoding { get; set; } = TagEncoding.M4;

		public Target Target { get; set; } = Target.A;

		/// <summary>Which antenna ports a read uses: both, or port 1 or 2 alone.</summary>
		public RfidAntennaTargetSettings AntennaTargetSetting { get; set; } = RfidAntennaTargetSettings.AutoTargetAll;

		/// <summary>How long a scan lasts when the caller gives no time of its own.</summary>
		public int DefaultScanTimeMsecs { get; set; } = 8000;

		//-----------------------------------------------------------------------------------------
		/// <summary>The antenna ports a read with these settings uses.</summary>
		public int[] GetReadAntennas()
		{
			switch (AntennaTargetSetting)
			{
				case RfidAntennaTargetSettings.Antenna1:
					return new[] { 1 };
				case RfidAntennaTargetSettings.Antenna2:
					return new[] { 2 };
				default:
					return new[] { 1, 2 };
			}
		}

		//-----------------------------------------------------------------------------------------
		public string LogInfo()
		{
			return $"{nameof(RfidConfigSettings)}: {nameof(ReadPower)} {ReadPower}, {nameof(Session)} {Session}, {nameof(Tari)} {Tari}, "
				+ $"{nameof(LinkFrequency)} {LinkFrequency}, {nameof(UseDynamicQ)} {UseDynamicQ}, {nameof(StaticQ)} {StaticQ}, "
				+ $"{nameof(TagEncoding)} {TagEncoding}, {nameof(Target)} {Target}, {nameof(AntennaTargetSetting)} {AntennaTargetSetting}, "
				+ $"{nameof(DefaultScanTimeMsecs)} {DefaultScanTimeMsecs}";
		}
	}
}

using System;
using System.Linq;
using System.Text;
using Common;
using ThingMagic;
using ToolControlDevice.Hardware.Interfaces;

namespace ToolControlDevice.Hardware.RfidReaders.ThingMagicReader
{
	/// <summary>
	/// The locker's ThingMagic (MercuryAPI) reader module on a serial or USB port, as an
	/// <see cref="ITagReader"/>. Its settings come as a <see cref="RfidConfigSettings"/> string;
	/// a read uses the antenna ports the settings' antenna target names. Reader failures come out
	/// as <see cref="ReaderException"/>, which the locker answers with a tag interface repair.
	/// </summary>
	public class ThingMagicTagReader : ITagReader
	{
		private const string MODEL_PARAM = "/reader/version/model";
		private const string SERIAL_PARAM = "/reader/version/serial";
		private const string REGION_PARAM = "/reader/region/id";
		private const string READ_POWER_PARAM = "/reader/radio/readPower";
		private const string SESSION_PARAM = "/reader/gen2/session";
		private const string TARI_PARAM = "/reader/gen2/tari";
		private const string BLF_PARAM = "/reader/gen2/BLF";
		private const string TAG_ENCODING_PARAM = "/reader/gen2/tagEncoding";
		private const string TARGET_PARAM = "/reader/gen2/target";
		private const string Q_PARAM = "/reader/gen2/q";
		private const string READ_PLAN_PARAM = "/reader/read/plan";

		private readonly object mLockObject = new object();
		private readonly string mUri;
		private Reader mReader;
		private RfidConfigSettings mSettings = new RfidConfigSettings();
		private string mModel;

		//-----------------------------------------------------------------------------------------
		/// <summary>Makes the wrapper for the reader at the URI ("tmr:///COM4"); Connect opens it.</summary>
		public ThingMagicTagReader(string uri)
		{
			mUri = uri;
		}

		//-----------------------------------------------------------------------------------------
		/// <summary>Opens the link to the reader; throws ReaderException when none answers.</summary>
		public void Connect()
		{
			lock (mLockObject)
			{
				if (mReader != null)
					return;
				var reader = Reader.Create(mUri);
				try
				{
					reader.Connect();
				}
				catch
				{
					reader.Destroy();
					throw;
				}
				mReader = reader;
				mModel = ReadParam(MODEL_PARAM)?.ToString();
				Log.Write($"ThingMagic reader {mModel} connected at {mUri}");
			}
		}

		//-----------------------------------------------------------------------------------------
		public string Model => string.IsNullOrEmpty(mModel) ? "ThingMagic" : "ThingMagic " + mModel;

		/// <summary>The URI of the reader.</summary>
		public string Uri => mUri;

		public int MilliSecsToScan
		{
			get => mSettings.DefaultScanTimeMsecs;
			set => mSettings.DefaultScanTimeMsecs = value;
		}

		//-----------------------------------------------------------------------------------------
		/// <summary>
		/// Reads for the given time and returns each tag once per antenna that saw it. The caller
		/// waits for the whole read.
		/// </summary>
		public RfidReadSet ReadTags(int millisecToRead)
		{
			lock (mLockObject)
			{
				var reader = RequireReader();
				Log.Write($"Starting ThingMagic tag read for {millisecToRead} ms on antennas {string.Join(",", mSettings.GetReadAntennas())}");
				TagReadData[] tags;
				try
				{
					tags = reader.Read(millisecToRead);
				}
				catch (ReaderException)
				{
					throw;
				}
				catch (Exception ex)
				{
					throw new ReaderException("Tag read failed: " + ex.Message);
				}
				return new RfidReadSet((tags ?? new TagReadData[0]).Select(t => new RfidTagReadInfo(t)));
			}
		}

		//-----------------------------------------------------------------------------------------
		public string GetReaderInfo()
		{
			lock (mLockObject)
			{
				if (mReader == null)
					return $"ThingMagic reader at {mUri}: not connected";
				var bld = new StringBuilder();
				bld.AppendLine($"ThingMagic reader at {mUri}");
				bld.AppendLine($"Model: {ReadParam(MODEL_PARAM)}");
				bld.AppendLine($"Serial: {ReadParam(SERIAL_PARAM)}");
				bld.AppendLine($"Region: {ReadParam(REGION_PARAM)}");
				bld.AppendLine($"Read power: {ReadParam(READ_POWER_PARAM)}");
				bld.AppendLine($"Read plan: {ReadParam(READ_PLAN_PARAM)}");
				bld.AppendLine(mSettings.LogInfo());
				return bld.ToString();
			}
		}

		//-----------------------------------------------------------------------------------------
		/// <summary>The locker's readers work in the North American band.</summary>
		public void ConfigureRegion()
		{
			lock (mLockObject)
			{
				RequireReader().ParamSet(REGION_PARAM, Reader.Region.NA);
			}
		}

		//-----------------------------------------------------------------------------------------
		/// <summary>
		/// Applies the settings in the string (the defaults for null or empty): read power, the
		/// Gen2 values, the Q algorithm and the read plan of the targeted antennas.
		/// </summary>
		public void SetConfiguration(string serializedConfigString)
		{
			var settings = ThingMagicReaderSettingsSerializer.DeserializeFromString(serializedConfigString);
			lock (mLockObject)
			{
				var reader = RequireReader();
				reader.ParamSet(READ_POWER_PARAM, settings.ReadPower);
				reader.ParamSet(SESSION_PARAM, settings.Session);
				reader.ParamSet(TARI_PARAM, settings.Tari);
				reader.ParamSet(BLF_PARAM, settings.LinkFrequency);
				reader.ParamSet(TAG_ENCODING_PARAM, settings.TagEncoding);
				reader.ParamSet(TARGET_PARAM, settings.Target);
				reader.ParamSet(Q_PARAM, settings.UseDynamicQ ? (ThingMagic.Gen2.Q)new ThingMagic.Gen2.DynamicQ() : new ThingMagic.Gen2.StaticQ((byte)Math.Max(0, Math.Min(15, settings.StaticQ))));
				reader.ParamSet(READ_PLAN_PARAM, new SimpleReadPlan(settings.GetReadAntennas(), TagProtocol.GEN2, null, null, 1000));
				mSettings = settings;
				Log.Write("ThingMagic reader configured: " + settings.LogInfo());
			}
		}

		//-----------------------------------------------------------------------------------------
		public string GetConfigurationString()
		{
			return ThingMagicReaderSettingsSerializer.SerializeToString(mSettings);
		}

		//-----------------------------------------------------------------------------------------
		public void SetGpOutput(int portNumber, bool state)
		{
			if (portNumber < 1)
				throw new ArgumentOutOfRangeException(nameof(portNumber));
			lock (mLockObject)
			{
				RequireReader().GpoSet(new[] { new GpioPin(portNumber, state) });
			}
		}

		//-----------------------------------------------------------------------------------------
		public void Dispose()
		{
			lock (mLockObject)
			{
				if (mReader != null)
				{
					Log.Write($"Closing ThingMagic reader at {mUri}");
					try
					{
						mReader.Destroy();
					}
					catch (Exception ex)
					{
						Log.Write(ex.Message);
					}
					mReader = null;
				}
			}
		}

		//-----------------------------------------------------------------------------------------
		private Reader RequireReader()
		{
			if (mReader == null)
				throw new ReaderException($"ThingMagic reader at {mUri} is not connected");
			return mReader;
		}

		private object ReadParam(string key)
		{
			try
			{
				return mReader?.ParamGet(key);
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}
	}
}

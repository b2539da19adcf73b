using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Impinj.OctaneSdk;
using ThingMagic;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Locker;
using ToolControlDevice.Hardware.RfidReaders;
using ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader;
using ToolControlDevice.Hardware.RfidReaders.ThingMagicReader;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;
using TmReaderDevice = ThingMagic.TestReaderDevice;

namespace ToolControlDevice.Tests.Hardware
{
    /// <summary>
    /// The locker's ThingMagic reader and the portal's Impinj reader, as
    /// the stand-in reader libraries give them (a reader only where the test attaches one), and
    /// the locker's scan-to-issue/return rule.
    /// </summary>
    public class RfidReaderTests
    {
        private static ConditionInfo Run(IHardwareInitializer initializer)
        {
            var result = new TaskCompletionSource<ConditionInfo>();
            initializer.Start(r => result.TrySetResult(r));
            Assert.True(result.Task.Wait(30000), "initializer did not finish");
            return result.Task.Result;
        }

        [Fact]
        public void LockerFindsTheThingMagicReaderAndReadsOnTheTargetedAntennas()
        {
            const string uri = "tmr:///COM7";
            var device = new TmReaderDevice();
            device.PutTag("E200001", 1);
            device.PutTag("E200002", 2);
            TmReaderDevice.Attach(uri, device);
            try
            {
                var hal = new HwAbstractionLayer();
                var result = Run(new ToolControlDevice.Hardware.RfidReaders.ThingMagicReader.Initializer(hal,
                    new WcfDeviceParameters { RfidReadTimeMilliSecs = 50 }, () => new[] { "tmr:///COM5", uri }));

                Assert.Equal(ConditionCodes.Success, result.Condition);
                Assert.NotNull(hal.TagReaderInterface);
                Assert.Equal(50, hal.TagReaderInterface.MilliSecsToScan);
                Assert.Equal(Reader.Region.NA, device.GetParameter("/reader/region/id"));

                var both = hal.TagReaderInterface.ReadTags(10);
                Assert.Equal(new[] { "E200001", "E200002" }, both.ReadTagInfoList.Select(t => t.EpcTag).OrderBy(t => t));

                var settings = ThingMagicReaderSettingsSerializer.DeserializeFromString(hal.TagReaderInterface.GetConfigurationString());
                settings.AntennaTargetSetting = RfidAntennaTargetSettings.Antenna2;
                hal.TagReaderInterface.SetConfiguration(ThingMagicReaderSettingsSerializer.SerializeToString(settings));
                var second = hal.TagReaderInterface.ReadTags(10);
                Assert.Equal(new[] { "E200002" }, second.ReadTagInfoList.Select(t => t.EpcTag));
                Assert.Equal(2, second.ReadTagInfoList[0].Antenna);

                device.FailNextRead = true;
                Assert.Throws<ReaderException>(() => hal.TagReaderInterface.ReadTags(10));
            }
            finally
            {
                TmReaderDevice.Detach(uri);
            }
        }

        [Fact]
        public void WithoutAReaderTheLockerReportsTheReaderInitFailure()
        {
            var hal = new HwAbstractionLayer();
            var result = Run(new ToolControlDevice.Hardware.RfidReaders.ThingMagicReader.Initializer(hal,
                new WcfDeviceParameters { RfidReadTimeMilliSecs = 50 }, () => new[] { "tmr:///COM9" }));
            Assert.Equal(ConditionCodes.RfidReaderInitFailure, result.Condition);
            Assert.Null(hal.TagReaderInterface);
        }

        [Fact]
        public void ScanReturnsToolsFoundAndIssuesToolsMissing()
        {
            var state = new List<ToolTagStateData>
            {
                new ToolTagStateData(1, "AA01", false, null),   // in, stays
                new ToolTagStateData(2, "AA02", false, null),   // missing: issue
                new ToolTagStateData(3, "AA03", true, 7),       // back: return
                new ToolTagStateData(4, "AA04", true, 7),       // still out
            };
            var read = new RfidReadSet(new[] { "aa01", "AA03", "AA03", "FFFF" });

            var results = ToolProcessor.ProcessTools(read, state);

            Assert.Equal(new[] { 2 }, results.ToolsToIssue.Select(t => t.ID));
            Assert.Equal(new[] { 3 }, results.ToolsToReturn.Select(t => t.ID));
            Assert.Equal(new[] { "FFFF" }, results.UnknownTags);
            Assert.Equal(2, results.ToolsPresentCount);
        }

        [Fact]
        public void PortalConnectsTheImpinjReaderAppliesStoredPowersAndDrivesTheAndon()
        {
            const string ip = "127.0.0.1";
            var featureSet = new FeatureSet();
            var defaults = new Settings();
            for (ushort port = 1; port <= 2; port++)
                defaults.Antennas.AntennaConfigs.Add(new AntennaConfig { PortNumber = port, IsEnabled = true, TxPowerInDbm = 32.5, RxSensitivityInDbm = -80.0 });
            foreach (var dbm in new[] { 30.0, 31.0, 32.5 })
                featureSet.TxPowers.Add(new TxPowerTableEntry { Index = (ushort)(featureSet.TxPowers.Count + 1), Dbm = dbm });
            foreach (var dbm in new[] { -80.0, -70.0 })
                featureSet.RxSensitivities.Add(new RxSensitivityTableEntry { Index = (ushort)(featureSet.RxSensitivities.Count + 1), Dbm = dbm });
            var device = new Impinj.OctaneSdk.TestReaderDevice(featureSet, defaults);
            Impinj.OctaneSdk.TestReaderDevice.Attach(ip, device);
            try
            {
                var hal = new ToolControlDevice.Hardware.Portal.HardwareAbstractionLayer();
                var config = ImpinjReaderSettingsSerializer.SerializeToString(new ImpinjReaderSettings
                {
                    AntennaSettings = defaults.Antennas.AntennaConfigs.Select(a => new ImpinjAntennaSettings { Port = a.PortNumber, TxDbm = 31.0, RxDbm = -70.0 }).ToList()
                });
                var result = Run(new ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader.Initializer(hal, 100, config, ip));

                Assert.Equal(ConditionCodes.Success, result.Condition);
                Assert.Equal(config, hal.TagReaderInterface.GetConfigurationString());
                Assert.All(device.CurrentSettings.Antennas.AntennaConfigs, a => Assert.Equal(31.0, a.TxPowerInDbm));
                // A power changed on the reader (as the diagnostics screen does) is what a save stores.
                var reader = ((ImpinjTagReader)hal.TagReaderInterface).GetReader();
                var changed = reader.QuerySettings();
                changed.Antennas.GetAntenna(2).TxPowerInDbm = 30.0;
                reader.ApplySettings(changed);
                Assert.Equal(30.0, ImpinjReaderSettingsSerializer.DeserializeFromString(hal.TagReaderInterface.GetConfigurationString()).AntennaSettings[1].TxDbm);

                hal.AndonInterface.SetAndonLightState(true, false);
                Assert.True(device.GetGpo(ImpinjAndonController.GREEN_LIGHT_GPO_PORT));
                Assert.False(device.GetGpo(ImpinjAndonController.RED_LIGHT_GPO_PORT));

                device.SetTagsInField(new[] { "30340001" });
                Assert.Equal(new[] { "30340001" }, hal.TagReaderInterface.ReadTags(50).ReadTagInfoList.Select(t => t.EpcTag));

                hal.Shutdown(null);
                Assert.False(device.HasConnection);
            }
            finally
            {
                Impinj.OctaneSdk.TestReaderDevice.Detach(ip);
            }
        }
    }
}

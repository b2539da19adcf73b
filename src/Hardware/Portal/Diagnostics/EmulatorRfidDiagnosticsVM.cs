/*
 * Provides RFID antenna diagnostics for an emulated Impinj reader by editing the reader's
 * configuration string. Each change reads the current configuration through mTagReader and
 * deserializes it with ImpinjReaderSettingsSerializer. It then edits the antenna whose Port
 * matches the display row and writes the whole configuration back with SetConfiguration. Finally
 * it copies the value onto the display row and sets AntennaSettingsIsChanged.
 * RefreshAntennaSettings fills the fixed power and sensitivity tables that the max commands read,
 * and it rebuilds the antenna rows.
 */
using Impinj.OctaneSdk;
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader;
using ToolControlGUI;

namespace ToolControlDevice.Hardware.Portal.Diagnostics
{
    public class EmulatorRfidDiagnosticsVM : ImpinjRfidDiagnosticsVM
    {
        public EmulatorRfidDiagnosticsVM(IDeviceInfo deviceInfo, ITagReader tagReaderInterface, IPortalAndonController andonInterface)
            : base(deviceInfo, tagReaderInterface, andonInterface)
        {
            // Fills the tables and antenna rows through ThreadHelper at construction, so the view
            // has rows before any refresh is requested.
            RefreshAntennaSettings();
        }

        protected override void AlterAntennaTx(RfidAntennaConfigSettingsDisplay antenna, bool isIncrease)
        {
            // The configuration is read fresh for every change and written back whole, so the
            // other antennas' current values are kept.
            var settings = ImpinjReaderSettingsSerializer.DeserializeFromString(mTagReader.GetConfigurationString());
            var ant = settings.AntennaSettings.FirstOrDefault(a => a.Port == antenna.PortNumber);

            // Nothing is written if the port is missing from the configuration or
            // TryGetNewTargetTxDbm returns false, and the display row then keeps its old value.
            if (ant != null && TryGetNewTargetTxDbm(ant.TxDbm, isIncrease, out var targetDbm))
            {
                ant.TxDbm = targetDbm;
                // The reader is updated before the display row, so the row only shows a value that
                // has been handed to SetConfiguration.
                mTagReader.SetConfiguration(ImpinjReaderSettingsSerializer.SerializeToString(settings));
                antenna.TxPowerDbm = targetDbm;
                // The flag is set only on a path where a value actually changed.
                AntennaSettingsIsChanged = true;
            }
        }

        protected override void MaxTxPowerCommandExecute(object item)
        {
            if (item is RfidAntennaConfigSettingsDisplay antenna)
            {
                var settings = ImpinjReaderSettingsSerializer.DeserializeFromString(mTagReader.GetConfigurationString());
                var ant = settings.AntennaSettings.FirstOrDefault(a => a.Port == antenna.PortNumber);

                if (ant != null)
                {
                    // The top of the transmit table, which is 32.5 dBm with the table built in
                    // RefreshAntennaSettings.
                    var newMaxPower = mTxPowers.Max(t => t.Dbm);
                    // Skipping an equal value avoids a configuration rewrite and a changed flag
                    // for a no-op.
                    if (ant.TxDbm != newMaxPower)
                    {
                        ant.TxDbm = newMaxPower;
                        mTagReader.SetConfiguration(ImpinjReaderSettingsSerializer.SerializeToString(settings));
                        antenna.TxPowerDbm = newMaxPower;
                        AntennaSettingsIsChanged = true;
                    }
                }
            }
        }

        protected override void SetTxPower(RfidAntennaConfigSettingsDisplay antennaDisplay, double resultDbm)
        {
            var settings = ImpinjReaderSettingsSerializer.DeserializeFromString(mTagReader.GetConfigurationString());
            var ant = settings.AntennaSettings.FirstOrDefault(a => a.Port == antennaDisplay.PortNumber);

            // This is an exact double comparison, so a value equal to the stored one leaves both
            // the configuration and the flag untouched.
            if (ant != null && ant.TxDbm != resultDbm)
            {
                ant.TxDbm = resultDbm;
                mTagReader.SetConfiguration(ImpinjReaderSettingsSerializer.SerializeToString(settings));
                antennaDisplay.TxPowerDbm = resultDbm;
                AntennaSettingsIsChanged = true;
            }
        }

        protected override void SetRxSensitivity(RfidAntennaConfigSettingsDisplay antennaDisplay, double resultDbm)
        {
            var settings = ImpinjReaderSettingsSerializer.DeserializeFromString(mTagReader.GetConfigurationString());
            var ant = settings.AntennaSettings.FirstOrDefault(a => a.Port == antennaDisplay.PortNumber);

            if (ant != null && ant.RxDbm != resultDbm)
            {
                ant.RxDbm = resultDbm;
                mTagReader.SetConfiguration(ImpinjReaderSettingsSerializer.SerializeToString(settings));
                antennaDisplay.RxSensitivityDbm = resultDbm;
                AntennaSettingsIsChanged = true;
            }
        }

        protected override void AlterAntennaRx(RfidAntennaConfigSettingsDisplay antenna, bool isIncrease)
        {
            var settings = ImpinjReaderSettingsSerializer.DeserializeFromString(mTagReader.GetConfigurationString());
            var ant = settings.AntennaSettings.FirstOrDefault(a => a.Port == antenna.PortNumber);

            // Follows the same read-modify-write path as AlterAntennaTx, but works on RxDbm and
            // depends on TryGetNewTargetRxDbm.
            if (ant != null && TryGetNewTargetRxDbm(ant.RxDbm, isIncrease, out var targetDbm))
            {
                ant.RxDbm = targetDbm;
                mTagReader.SetConfiguration(ImpinjReaderSettingsSerializer.SerializeToString(settings));
                antenna.RxSensitivityDbm = targetDbm;
                AntennaSettingsIsChanged = true;
            }
        }

        protected override void MaxRxSensitivityCommandExecute(object item)
        {
            if (item is RfidAntennaConfigSettingsDisplay antenna)
            {
                var settings = ImpinjReaderSettingsSerializer.DeserializeFromString(mTagReader.GetConfigurationString());
                var ant = settings.AntennaSettings.FirstOrDefault(a => a.Port == antenna.PortNumber);

                if (ant != null)
                {
                    // Min rather than Max, because the most sensitive receive setting is the most
                    // negative dBm, which is -80 in the table built in RefreshAntennaSettings.
                    var newMaxRxPower = mRxSensitivities.Min(t => t.Dbm);
                    if (ant.RxDbm != newMaxRxPower)
                    {
                        ant.RxDbm = newMaxRxPower;
                        mTagReader.SetConfiguration(ImpinjReaderSettingsSerializer.SerializeToString(settings));
                        antenna.RxSensitivityDbm = newMaxRxPower;
                        AntennaSettingsIsChanged = true;
                    }
                }
            }
        }

        protected override void RefreshAntennaSettings()
        {
            ThreadHelper.BackgroundTaskWithDisplayHandler(ToolControlSystem.Enums.ConditionLocations.PortalRfidDiagnosticsAntSettings,
                mDeviceInfo,
                () =>
                {
                    // The transmit table runs from 10 to 32.5 dBm in 0.25 dB steps, giving 91
                    // entries with Index 1 to 91. Because 0.25 is exact in binary, repeated
                    // addition lands on 32.5 exactly and the last entry is included.
                    mTxPowers = new List<TxPowerTableEntry>();
                    ushort index = 1;
                    for (var i = 10.0; i <= 32.5; i += .25)
                    {
                        mTxPowers.Add(new TxPowerTableEntry
                        {
                            Dbm = i,
                            Index = index++
                        });
                    }

                    mRxSensitivities = new List<RxSensitivityTableEntry>();
                    index = 1;
                    // The receive table starts with a lone -80 dBm entry at Index 1. It then has
                    // 41 entries from -70 to -30 dBm in 1 dB steps, with Index 2 to 42, so no
                    // value between -80 and -70 is offered.
                    mRxSensitivities.Add(new RxSensitivityTableEntry
                    {
                        Dbm = -80,
                        Index = index++
                    });

                    for (var i = -70.0; i <= -30; i += 1.0)
                    {
                        mRxSensitivities.Add(new RxSensitivityTableEntry
                        {
                            Dbm = i,
                            Index = index++
                        });
                    }

                    // With these tables, mMaxTxIndex is 91 and mMaxRxIndex is 42.
                    mMaxTxIndex = mTxPowers.Max(tp => tp.Index);
                    mMaxRxIndex = mRxSensitivities.Max(rs => rs.Index);

                    var settings = ImpinjReaderSettingsSerializer.DeserializeFromString(mTagReader.GetConfigurationString());
                    var antennaSettingsList = new List<RfidAntennaConfigSettingsDisplay>();
                    // Creates one display row per antenna, in configuration order, carrying its
                    // port, TxDbm and RxDbm.
                    foreach (var antSetting in settings.AntennaSettings)
                    {
                        antennaSettingsList.Add(new RfidAntennaConfigSettingsDisplay(antSetting.Port, antSetting.TxDbm, antSetting.RxDbm));
                    }

                    AntennaSettings = antennaSettingsList;
                    // The list is replaced as a whole, so the change is raised by name for bound
                    // views to pick up the new rows.
                    OnPropertyChanged("AntennaSettings");
                });
        }
    }
}

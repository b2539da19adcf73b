// Stand-in for the Impinj Octane SDK (Impinj.OctaneSdk), which no package registry serves.
// Written only from how this program calls it (ImpinjTagReader.cs, ImpinjRfidDiagnosticsVM.cs):
// a reader's settings as QuerySettings / QueryDefaultSettings return them and ApplySettings takes
// them.

using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Impinj.OctaneSdk
{
    /// <summary>
    /// A reader's settings: outputs, inputs, air-protocol mode, reporting and antennas.
    /// </summary>
    public class Settings
    {
        /// <summary>The general-purpose outputs.</summary>
        public GpoSettings Gpos { get; } = new GpoSettings();

        //----------------------------------------------------------------------------------------

        /// <summary>The general-purpose inputs.</summary>
        public GpiSettings Gpis { get; } = new GpiSettings();

        //----------------------------------------------------------------------------------------

        /// <summary>The reader's RF mode number.</summary>
        public uint RfMode { get; set; }

        //----------------------------------------------------------------------------------------

        /// <summary>How the reader searches for tags.</summary>
        public SearchMode SearchMode { get; set; }

        //----------------------------------------------------------------------------------------

        /// <summary>The Gen2 session, 0 to 3.</summary>
        public ushort Session { get; set; }

        //----------------------------------------------------------------------------------------

        /// <summary>When tags are reported.</summary>
        public ReportConfig Report { get; } = new ReportConfig();

        //----------------------------------------------------------------------------------------

        /// <summary>The antenna ports.</summary>
        public AntennaConfigGroup Antennas { get; } = new AntennaConfigGroup();

        //----------------------------------------------------------------------------------------

        /// <summary>A copy whose parts are new objects, so changing it leaves this one alone.</summary>
        internal Settings Copy()
        {
            var copy = new Settings
            {
                RfMode = RfMode,
                SearchMode = SearchMode,
                Session = Session,
            };
            copy.Report.Mode = Report.Mode;
            copy.Gpos.GpoConfigs.AddRange(Gpos.GpoConfigs.Select(g => new GpoConfig { PortNumber = g.PortNumber, Mode = g.Mode }));
            copy.Gpis.GpiConfigs.AddRange(Gpis.GpiConfigs.Select(g => new GpiConfig { PortNumber = g.PortNumber, IsEnabled = g.IsEnabled }));
            copy.Antennas.AntennaConfigs.AddRange(Antennas.AntennaConfigs.Select(a => new AntennaConfig
            {
                PortNumber = a.PortNumber,
                IsEnabled = a.IsEnabled,
                TxPowerInDbm = a.TxPowerInDbm,
                RxSensitivityInDbm = a.RxSensitivityInDbm,
                MaxTxPower = a.MaxTxPower,
                MaxRxSensitivity = a.MaxRxSensitivity,
            }));
            return copy;
        }
    }

    /// <summary>
    /// How a reader searches for tags.
    /// </summary>
    public enum SearchMode
    {
        /// <summary>The reader chooses.</summary>
        ReaderSelected,
    }

    /// <summary>
    /// When a reader reports the tags it reads.
    /// </summary>
    public enum ReportMode
    {
        /// <summary>Each tag as it is read (this stand-in: all tags in the field, once, at Start).</summary>
        Individual,
        /// <summary>All tags in one report after Stop.</summary>
        BatchAfterStop,
    }

    /// <summary>
    /// What a general-purpose output does.
    /// </summary>
    public enum GpoMode
    {
        /// <summary>The output follows SetGpo.</summary>
        Normal,
    }

    /// <summary>
    /// The general-purpose output settings.
    /// </summary>
    public class GpoSettings
    {
        /// <summary>One entry per output port.</summary>
        public List<GpoConfig> GpoConfigs { get; } = new List<GpoConfig>();
    }

    /// <summary>
    /// The settings of one general-purpose output.
    /// </summary>
    public class GpoConfig
    {
        /// <summary>The port, counting from 1.</summary>
        public ushort PortNumber { get; set; }

        /// <summary>What the output does.</summary>
        public GpoMode Mode { get; set; }
    }

    /// <summary>
    /// The general-purpose input settings.
    /// </summary>
    public class GpiSettings
    {
        /// <summary>One entry per input port.</summary>
        public List<GpiConfig> GpiConfigs { get; } = new List<GpiConfig>();
    }

    /// <summary>
    /// The settings of one general-purpose input.
    /// </summary>
    public class GpiConfig
    {
        /// <summary>The port, counting from 1.</summary>
        public ushort PortNumber { get; set; }

        /// <summary>Whether the input is watched.</summary>
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// The reporting settings.
    /// </summary>
    public class ReportConfig
    {
        /// <summary>When tags are reported.</summary>
        public ReportMode Mode { get; set; }
    }

    /// <summary>
    /// The antenna ports; enumerating it gives each port's settings.
    /// </summary>
    public class AntennaConfigGroup : IEnumerable<AntennaConfig>
    {
        /// <summary>One entry per antenna port.</summary>
        public List<AntennaConfig> AntennaConfigs { get; } = new List<AntennaConfig>();

        //----------------------------------------------------------------------------------------

        /// <summary>The settings of the given port, or null if the reader has no such port.</summary>
        public AntennaConfig GetAntenna(ushort portNumber)
        {
            return AntennaConfigs.FirstOrDefault(a => a.PortNumber == portNumber);
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Enumerates the ports' settings.</summary>
        public IEnumerator<AntennaConfig> GetEnumerator()
        {
            return AntennaConfigs.GetEnumerator();
        }

        //----------------------------------------------------------------------------------------

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The settings of one antenna port.
    /// </summary>
    public class AntennaConfig
    {
        /// <summary>The port, counting from 1.</summary>
        public ushort PortNumber { get; set; }

        /// <summary>Whether the port is used for reading.</summary>
        public bool IsEnabled { get; set; }

        /// <summary>Transmit power, in dBm; one of the reader's FeatureSet.TxPowers.</summary>
        public double TxPowerInDbm { get; set; }

        /// <summary>Receive sensitivity, in dBm; one of the reader's FeatureSet.RxSensitivities.</summary>
        public double RxSensitivityInDbm { get; set; }

        /// <summary>
        /// Asks ApplySettings for the highest power of the table; ApplySettings writes that power
        /// into TxPowerInDbm.
        /// </summary>
        public bool MaxTxPower { get; set; }

        /// <summary>
        /// Asks ApplySettings for the most sensitive entry of the table; ApplySettings writes it
        /// into RxSensitivityInDbm.
        /// </summary>
        public bool MaxRxSensitivity { get; set; }
    }
}

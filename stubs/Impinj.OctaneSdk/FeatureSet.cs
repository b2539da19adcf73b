// Stand-in for the Impinj Octane SDK (Impinj.OctaneSdk), which no package registry serves.
// Written only from how this program calls it (ImpinjRfidDiagnosticsVM.cs,
// EmulatorRfidDiagnosticsVM.cs): the reader's power and sensitivity tables.

using System.Collections.Generic;
using System.Linq;

namespace Impinj.OctaneSdk
{
    /// <summary>
    /// What a reader can do, as far as this program asks: the transmit powers and receive
    /// sensitivities it accepts.
    /// </summary>
    public class FeatureSet
    {
        /// <summary>The transmit powers the reader accepts, lowest first, Index counting from 1.</summary>
        public List<TxPowerTableEntry> TxPowers { get; set; } = new List<TxPowerTableEntry>();

        //----------------------------------------------------------------------------------------

        /// <summary>The receive sensitivities the reader accepts, Index counting from 1.</summary>
        public List<RxSensitivityTableEntry> RxSensitivities { get; set; } = new List<RxSensitivityTableEntry>();

        //----------------------------------------------------------------------------------------

        /// <summary>A copy whose tables and entries are new objects.</summary>
        internal FeatureSet Copy()
        {
            return new FeatureSet
            {
                TxPowers = TxPowers.Select(t => new TxPowerTableEntry { Index = t.Index, Dbm = t.Dbm }).ToList(),
                RxSensitivities = RxSensitivities.Select(r => new RxSensitivityTableEntry { Index = r.Index, Dbm = r.Dbm }).ToList(),
            };
        }
    }

    /// <summary>
    /// One entry of a reader's transmit power table.
    /// </summary>
    public class TxPowerTableEntry
    {
        /// <summary>Position in the table, counting from 1.</summary>
        public ushort Index { get; set; }

        /// <summary>The power, in dBm.</summary>
        public double Dbm { get; set; }
    }

    /// <summary>
    /// One entry of a reader's receive sensitivity table.
    /// </summary>
    public class RxSensitivityTableEntry
    {
        /// <summary>Position in the table, counting from 1.</summary>
        public ushort Index { get; set; }

        /// <summary>The sensitivity, in dBm (more negative is more sensitive).</summary>
        public double Dbm { get; set; }
    }
}

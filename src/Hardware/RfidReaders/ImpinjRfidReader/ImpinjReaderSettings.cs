using System.Collections.Generic;
using System.Linq;

namespace ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader
{
    /// <summary>
    /// The portal reader's own settings kept in the device parameter RfidReaderConfig: the
    /// transmit power and receive sensitivity of each antenna port. Everything else stays at the
    /// reader's defaults.
    /// </summary>
    public class ImpinjReaderSettings
    {
        public List<ImpinjAntennaSettings> AntennaSettings { get; set; } = new List<ImpinjAntennaSettings>();

        //-----------------------------------------------------------------------------------------
        /// <summary>"Antenna settings: P1 Tx 32.5 Rx -80; P2 …".</summary>
        public string LogInfo()
        {
            if (AntennaSettings == null || AntennaSettings.Count == 0)
                return "Antenna settings: none";
            return "Antenna settings: " + string.Join("; ", AntennaSettings.Select(a => a.LogInfo()));
        }
    }

    //---------------------------------------------------------------------------------------------
    /// <summary>
    /// The power settings of one antenna port of the portal reader, in dBm.
    /// </summary>
    public class ImpinjAntennaSettings
    {
        /// <summary>The antenna port, counting from 1.</summary>
        public int Port { get; set; }

        /// <summary>Transmit power in dBm.</summary>
        public double TxDbm { get; set; }

        /// <summary>Receive sensitivity in dBm (more negative is more sensitive).</summary>
        public double RxDbm { get; set; }

        public string LogInfo()
        {
            return $"P{Port} Tx {TxDbm} Rx {RxDbm}";
        }
    }
}

// Stand-in for ThingMagic.TagReadData of the ThingMagic MercuryAPI RFID reader library,
// which no package registry serves. Written only from how this program calls it
// (RfidTagReadInfo in src/Hardware/RfidReaders/RfidReadSet.cs).

namespace ThingMagic
{
    /// <summary>
    /// One tag as a reader saw it during a read: its EPC, how often and how strongly it was read,
    /// and on which antenna.
    /// </summary>
    public class TagReadData
    {
        /// <summary>
        /// Test hook (the MercuryAPI makes these only inside its reader; this stand-in has no
        /// reader): makes the read of one tag as a test's device would report it.
        /// </summary>
        public TagReadData(string epcString, int readCount, int rssi, int antenna)
        {
            EpcString = epcString;
            ReadCount = readCount;
            Rssi = rssi;
            Antenna = antenna;
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The tag's EPC as hexadecimal text.</summary>
        public string EpcString { get; }

        //----------------------------------------------------------------------------------------

        /// <summary>How many times the tag was read.</summary>
        public int ReadCount { get; }

        //----------------------------------------------------------------------------------------

        /// <summary>Signal strength of the read, in dBm.</summary>
        public int Rssi { get; }

        //----------------------------------------------------------------------------------------

        /// <summary>The antenna port that read the tag.</summary>
        public int Antenna { get; }
    }
}

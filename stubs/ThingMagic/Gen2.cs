// Stand-in for the Gen2 (EPC Class 1 Gen 2 air protocol) values of the ThingMagic MercuryAPI RFID
// reader library, which no package registry serves. Written only from how this program calls them:
// LockerHALMock.cs imports `ThingMagic.Gen2` as a namespace and names Session.S1, Tari.TARI_25US,
// LinkFrequency.LINK250KHZ, TagEncoding.M4 and Target.A unqualified, so here Gen2 is a namespace.
// The Q algorithms (DynamicQ, StaticQ) are what the locker's reader wrapper
// (src/Hardware/RfidReaders/ThingMagicReader/ThingMagicTagReader.cs) sets.
// Where a name states a number, the value is that number.

namespace ThingMagic.Gen2
{
    /// <summary>
    /// The Gen2 inventory session, which decides how long a tag stays quiet after being read.
    /// </summary>
    public enum Session
    {
        /// <summary>Session 1.</summary>
        S1 = 1,
    }

    /// <summary>
    /// The Gen2 reader-to-tag data unit length (Type A Reference Interval).
    /// </summary>
    public enum Tari
    {
        /// <summary>25 microseconds.</summary>
        TARI_25US = 25,
    }

    /// <summary>
    /// The Gen2 tag-to-reader backscatter link frequency.
    /// </summary>
    public enum LinkFrequency
    {
        /// <summary>250 kHz.</summary>
        LINK250KHZ = 250,
    }

    /// <summary>
    /// The Gen2 tag-to-reader encoding.
    /// </summary>
    public enum TagEncoding
    {
        /// <summary>Miller subcarrier, 4 cycles per symbol.</summary>
        M4 = 4,
    }

    /// <summary>
    /// Which inventoried flag the reader targets.
    /// </summary>
    public enum Target
    {
        /// <summary>Tags whose inventoried flag is A.</summary>
        A = 0,
    }

    /// <summary>
    /// The Gen2 Q algorithm: how the reader sizes the tags' reply slots.
    /// </summary>
    public abstract class Q
    {
    }

    /// <summary>
    /// The reader adapts Q to the number of tags answering.
    /// </summary>
    public class DynamicQ : Q
    {
        public override string ToString() => "DynamicQ";
    }

    /// <summary>
    /// A fixed Q: 2^Q reply slots per round.
    /// </summary>
    public class StaticQ : Q
    {
        /// <summary>Makes the fixed Q (0 to 15).</summary>
        public StaticQ(byte initialQ)
        {
            InitialQ = initialQ;
        }

        /// <summary>The Q value.</summary>
        public byte InitialQ { get; }

        public override string ToString() => "StaticQ(" + InitialQ + ")";
    }
}

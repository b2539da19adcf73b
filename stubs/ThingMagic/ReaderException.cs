// Stand-in for ThingMagic.ReaderException of the ThingMagic MercuryAPI RFID reader library,
// which no package registry serves. Written only from how this program calls it
// (LockerHardware.cs, AntennaTestVM.cs, LockerHALMock.cs).

using System;

namespace ThingMagic
{
    /// <summary>
    /// A failure reported by an RFID reader or by the code driving one.
    /// </summary>
    public class ReaderException : Exception
    {
        /// <summary>Makes the exception with the given message.</summary>
        public ReaderException(string message)
            : base(message)
        {
        }
    }
}

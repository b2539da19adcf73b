// Stand-in for ThingMagic.Reader of the ThingMagic MercuryAPI RFID reader library, which no
// package registry serves. Written only from how this program calls it (the locker's reader
// wrapper, src/Hardware/RfidReaders/ThingMagicReader/ThingMagicTagReader.cs): Create, Connect,
// ParamGet/ParamSet, Read, GpoSet, Destroy, with SimpleReadPlan, TagProtocol, GpioPin and
// Reader.Region. It reaches no serial port: Connect finds a reader only where a test has attached
// a TestReaderDevice at the reader's URI (see TestReaderDevice.cs); otherwise it throws
// ReaderCommException. It never makes up tags: a read reports the tags the test put in the
// device's field on the antennas of the read plan.

using System;
using System.Collections.Generic;
using System.Linq;

namespace ThingMagic
{
    /// <summary>
    /// The air protocol a read plan reads.
    /// </summary>
    public enum TagProtocol
    {
        /// <summary>No protocol.</summary>
        NONE = 0,
        /// <summary>EPC Class 1 Gen 2.</summary>
        GEN2 = 5,
    }

    //--------------------------------------------------------------------------------------------
    /// <summary>
    /// A reader's failure to talk to its device (no device at the port, link lost).
    /// </summary>
    public class ReaderCommException : ReaderException
    {
        /// <summary>Makes the exception with the given message.</summary>
        public ReaderCommException(string message)
            : base(message)
        {
        }
    }

    //--------------------------------------------------------------------------------------------
    /// <summary>
    /// What a read does: which antennas, which protocol, how much weight among several plans.
    /// </summary>
    public class SimpleReadPlan
    {
        /// <summary>Makes the plan (filter and tag operation are not used by this program and must be null).</summary>
        public SimpleReadPlan(ICollection<int> antennaList, TagProtocol protocol, object filter, object op, int weight)
        {
            Antennas = antennaList?.ToArray() ?? new int[0];
            Protocol = protocol;
            Weight = weight;
        }

        /// <summary>The antenna ports read; empty means every connected antenna.</summary>
        public int[] Antennas { get; }

        /// <summary>The protocol read.</summary>
        public TagProtocol Protocol { get; }

        /// <summary>The plan's weight.</summary>
        public int Weight { get; }

        public override string ToString() => $"SimpleReadPlan:[{string.Join(",", Antennas)}],{Protocol},{Weight}";
    }

    //--------------------------------------------------------------------------------------------
    /// <summary>
    /// One general-purpose I/O pin and its level.
    /// </summary>
    public class GpioPin
    {
        /// <summary>Makes the pin state: pin id (from 1) and whether it is high.</summary>
        public GpioPin(int id, bool high)
        {
            Id = id;
            High = high;
        }

        /// <summary>The pin, counting from 1.</summary>
        public int Id { get; }

        /// <summary>Whether the pin is high.</summary>
        public bool High { get; }
    }

    //--------------------------------------------------------------------------------------------
    /// <summary>
    /// One ThingMagic reader (a serial or USB module, addressed by a "tmr:///COMn" URI).
    /// </summary>
    public class Reader : IDisposable
    {
        /// <summary>
        /// The regulatory regions a reader can work in.
        /// </summary>
        public enum Region
        {
            /// <summary>Not set.</summary>
            UNSPEC = 0,
            /// <summary>North America.</summary>
            NA = 1,
            /// <summary>European Union.</summary>
            EU = 2,
        }

        private readonly object mLock = new object();
        private TestReaderDevice mDevice;

        //----------------------------------------------------------------------------------------

        private Reader(string uri)
        {
            Uri = uri;
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Makes the reader object for the URI; nothing is contacted until Connect.</summary>
        public static Reader Create(string uriString)
        {
            if (string.IsNullOrWhiteSpace(uriString))
            {
                throw new ArgumentException("No reader URI", nameof(uriString));
            }
            return new Reader(uriString);
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The reader's URI.</summary>
        public string Uri { get; }

        //----------------------------------------------------------------------------------------

        /// <summary>Opens the link to the device; throws ReaderCommException when none answers at the URI.</summary>
        public void Connect()
        {
            var device = TestReaderDevice.Find(Uri);
            if (device == null)
            {
                throw new ReaderCommException($"No reader answered at {Uri}");
            }
            lock (mLock)
            {
                mDevice = device;
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Closes the link; the object can not be used afterwards.</summary>
        public void Destroy()
        {
            lock (mLock)
            {
                mDevice = null;
            }
        }

        /// <summary>Same as Destroy.</summary>
        public void Dispose()
        {
            Destroy();
        }

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// The value of a reader parameter ("/reader/version/model", "/reader/region/id",
        /// "/reader/radio/readPower", "/reader/gen2/session", …): the value last set, or the
        /// device's own. Throws ReaderException for a parameter the device does not have.
        /// </summary>
        public object ParamGet(string key)
        {
            return RequireConnected().GetParam(key);
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Sets a reader parameter; throws ReaderException when the device refuses the value.</summary>
        public void ParamSet(string key, object value)
        {
            RequireConnected().SetParam(key, value);
        }

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// Reads for the given time (the caller's thread waits) with the read plan set as
        /// "/reader/read/plan", and returns each tag seen once per antenna.
        /// </summary>
        public TagReadData[] Read(int milliseconds)
        {
            var device = RequireConnected();
            var plan = device.GetParam("/reader/read/plan") as SimpleReadPlan;
            return device.Read(plan?.Antennas, milliseconds);
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Sets general-purpose outputs.</summary>
        public void GpoSet(GpioPin[] state)
        {
            var device = RequireConnected();
            foreach (var pin in state ?? new GpioPin[0])
            {
                device.SetGpo(pin.Id, pin.High);
            }
        }

        //----------------------------------------------------------------------------------------

        private TestReaderDevice RequireConnected()
        {
            lock (mLock)
            {
                if (mDevice == null)
                {
                    throw new ReaderCommException($"The reader at {Uri} is not connected");
                }
                if (!mDevice.IsAttached)
                {
                    mDevice = null;
                    throw new ReaderCommException($"The reader at {Uri} was lost");
                }
                return mDevice;
            }
        }
    }
}

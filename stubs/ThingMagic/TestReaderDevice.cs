// Test hook for the ThingMagic MercuryAPI stand-in (not part of MercuryAPI, which no package
// registry serves). The stand-in Reader reaches no serial port; a test that wants a reader
// attaches one of these at a URI ("tmr:///COM4"), and Reader.Connect to that URI then succeeds.
// Written for this program's calls (src/Hardware/RfidReaders/ThingMagicReader/ThingMagicTagReader.cs).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ThingMagic
{
    /// <summary>
    /// Test hook: a ThingMagic reader module "on a serial port" for the stand-in Reader. It holds
    /// its parameters, its output states and the tags a test puts in the field of each antenna.
    /// Attach it at a URI; Detach takes it away, and connected readers then fail.
    /// </summary>
    public class TestReaderDevice
    {
        private static readonly Dictionary<string, TestReaderDevice> mDevices = new Dictionary<string, TestReaderDevice>(StringComparer.OrdinalIgnoreCase);

        private readonly object mLock = new object();
        private readonly Dictionary<string, object> mParams = new Dictionary<string, object>();
        private readonly Dictionary<int, bool> mGpoStates = new Dictionary<int, bool>();
        private readonly Dictionary<string, HashSet<int>> mTagsInField = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        private volatile bool mIsAttached;

        //----------------------------------------------------------------------------------------

        /// <summary>Makes a device of that model with two antenna ports, region unset.</summary>
        public TestReaderDevice(string model = "M6e Micro")
        {
            mParams["/reader/version/model"] = model;
            mParams["/reader/version/serial"] = "TEST0001";
            mParams["/reader/region/id"] = Reader.Region.UNSPEC;
            mParams["/reader/antenna/portList"] = new[] { 1, 2 };
            mParams["/reader/radio/readPower"] = 3000;
            mParams["/reader/read/plan"] = new SimpleReadPlan(new[] { 1, 2 }, TagProtocol.GEN2, null, null, 1000);
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Puts the device at the URI (replacing any device there).</summary>
        public static void Attach(string uri, TestReaderDevice device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }
            lock (mDevices)
            {
                if (mDevices.TryGetValue(uri, out var old))
                {
                    old.mIsAttached = false;
                }
                mDevices[uri] = device;
                device.mIsAttached = true;
            }
        }

        /// <summary>Takes the device at the URI away; readers connected to it fail from then on.</summary>
        public static void Detach(string uri)
        {
            lock (mDevices)
            {
                if (mDevices.TryGetValue(uri, out var old))
                {
                    old.mIsAttached = false;
                    mDevices.Remove(uri);
                }
            }
        }

        internal static TestReaderDevice Find(string uri)
        {
            lock (mDevices)
            {
                return uri != null && mDevices.TryGetValue(uri, out var device) ? device : null;
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Whether the device is still attached.</summary>
        public bool IsAttached => mIsAttached;

        /// <summary>When set, the next read throws ReaderException (once).</summary>
        public bool FailNextRead { get; set; }

        /// <summary>Puts a tag (EPC as hexadecimal text) in the field of the given antennas (both when none given).</summary>
        public void PutTag(string epc, params int[] antennas)
        {
            lock (mLock)
            {
                mTagsInField[epc] = new HashSet<int>(antennas.Length > 0 ? antennas : new[] { 1, 2 });
            }
        }

        /// <summary>Takes every tag out of the field.</summary>
        public void ClearTags()
        {
            lock (mLock)
            {
                mTagsInField.Clear();
            }
        }

        /// <summary>A parameter's value as the program last set it (or the device's own).</summary>
        public object GetParameter(string key)
        {
            lock (mLock)
            {
                return mParams.TryGetValue(key, out var value) ? value : null;
            }
        }

        /// <summary>The state last set on a general-purpose output; false if never set.</summary>
        public bool GetGpo(int pin)
        {
            lock (mLock)
            {
                return mGpoStates.TryGetValue(pin, out var state) && state;
            }
        }

        //----------------------------------------------------------------------------------------

        internal object GetParam(string key)
        {
            lock (mLock)
            {
                if (!mParams.TryGetValue(key, out var value))
                {
                    throw new ReaderException($"Unknown parameter {key}");
                }
                return value;
            }
        }

        internal void SetParam(string key, object value)
        {
            lock (mLock)
            {
                if (key == "/reader/radio/readPower" && (!(value is int power) || power < 0 || power > 3150))
                {
                    throw new ReaderException($"Read power {value} out of range");
                }
                mParams[key] = value;
            }
        }

        internal void SetGpo(int pin, bool high)
        {
            lock (mLock)
            {
                mGpoStates[pin] = high;
            }
        }

        internal TagReadData[] Read(int[] antennas, int milliseconds)
        {
            if (milliseconds > 0)
            {
                Thread.Sleep(milliseconds);
            }
            lock (mLock)
            {
                if (FailNextRead)
                {
                    FailNextRead = false;
                    throw new ReaderException("Read failed");
                }
                var ports = antennas != null && antennas.Length > 0 ? antennas : new[] { 1, 2 };
                return mTagsInField
                    .SelectMany(t => t.Value.Where(ports.Contains).Select(a => new TagReadData(t.Key, 1 + milliseconds / 100, -50, a)))
                    .ToArray();
            }
        }
    }
}

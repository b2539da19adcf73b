// Test hook for the Impinj Octane SDK stand-in (not part of the Octane SDK, which no package
// registry serves). The stand-in ImpinjReader reaches no network; a test that wants a reader
// attaches one of these at an address, and ImpinjReader.Connect to that address then succeeds.
// Written for this program's calls (ImpinjTagReader.cs, ImpinjRfidDiagnosticsVM.cs).

using System;
using System.Collections.Generic;
using System.Linq;

namespace Impinj.OctaneSdk
{
    /// <summary>
    /// Test hook: a reader "on the network" for the stand-in ImpinjReader. It holds factory and
    /// current settings, the power tables, the output states and the tags a test puts in its
    /// field. Attach it at an address; Detach removes it and drops its connections.
    /// </summary>
    public class TestReaderDevice
    {
        private static readonly Dictionary<string, TestReaderDevice> mDevices = new Dictionary<string, TestReaderDevice>(StringComparer.OrdinalIgnoreCase);

        private readonly object mLock = new object();
        private readonly List<ImpinjReader> mConnections = new List<ImpinjReader>();
        private readonly Dictionary<ushort, bool> mGpoStates = new Dictionary<ushort, bool>();
        private readonly List<string> mTagsInField = new List<string>();
        private Settings mCurrentSettings;

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// Makes a device with the given tables and factory settings; its current settings start
        /// as a copy of the factory ones.
        /// </summary>
        public TestReaderDevice(FeatureSet featureSet, Settings defaultSettings)
        {
            FeatureSet = featureSet ?? throw new ArgumentNullException(nameof(featureSet));
            DefaultSettings = defaultSettings ?? throw new ArgumentNullException(nameof(defaultSettings));
            mCurrentSettings = defaultSettings.Copy();
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Puts the device at the address (replacing any device there).</summary>
        public static void Attach(string address, TestReaderDevice device)
        {
            TestReaderDevice old;
            lock (mDevices)
            {
                mDevices.TryGetValue(address, out old);
                mDevices[address] = device ?? throw new ArgumentNullException(nameof(device));
            }
            if (old != null && old != device)
            {
                old.DropConnection();
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Takes the device at the address off the network; its connected readers lose their link.</summary>
        public static void Detach(string address)
        {
            TestReaderDevice old;
            lock (mDevices)
            {
                if (mDevices.TryGetValue(address, out old))
                {
                    mDevices.Remove(address);
                }
            }
            old?.DropConnection();
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The device at the address, or null.</summary>
        internal static TestReaderDevice Find(string address)
        {
            lock (mDevices)
            {
                return address != null && mDevices.TryGetValue(address, out var device) ? device : null;
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The power and sensitivity tables.</summary>
        public FeatureSet FeatureSet { get; }

        //----------------------------------------------------------------------------------------

        /// <summary>The factory settings.</summary>
        public Settings DefaultSettings { get; }

        //----------------------------------------------------------------------------------------

        /// <summary>The settings last applied (the factory ones until then).</summary>
        public Settings CurrentSettings
        {
            get
            {
                lock (mLock)
                {
                    return mCurrentSettings;
                }
            }
            internal set
            {
                lock (mLock)
                {
                    mCurrentSettings = value;
                }
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Whether any ImpinjReader is connected to this device.</summary>
        public bool HasConnection
        {
            get
            {
                lock (mLock)
                {
                    return mConnections.Count > 0;
                }
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Puts tags (EPCs as hexadecimal text) in the field; the next read reports them.</summary>
        public void SetTagsInField(IEnumerable<string> epcs)
        {
            lock (mLock)
            {
                mTagsInField.Clear();
                mTagsInField.AddRange(epcs ?? Enumerable.Empty<string>());
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The state last set on a general-purpose output; false if never set.</summary>
        public bool GetGpo(ushort port)
        {
            lock (mLock)
            {
                return mGpoStates.TryGetValue(port, out var state) && state;
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Breaks the link to every connected reader, which then raises ConnectionLost.</summary>
        public void DropConnection()
        {
            ImpinjReader[] readers;
            lock (mLock)
            {
                readers = mConnections.ToArray();
                mConnections.Clear();
            }
            foreach (var reader in readers)
            {
                reader.OnConnectionLost();
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Sends a keep-alive to every connected reader, which then raises KeepaliveReceived.</summary>
        public void SendKeepalive()
        {
            ImpinjReader[] readers;
            lock (mLock)
            {
                readers = mConnections.ToArray();
            }
            foreach (var reader in readers)
            {
                reader.OnKeepalive();
            }
        }

        //----------------------------------------------------------------------------------------

        internal void AddConnection(ImpinjReader reader)
        {
            lock (mLock)
            {
                if (!mConnections.Contains(reader))
                {
                    mConnections.Add(reader);
                }
            }
        }

        //----------------------------------------------------------------------------------------

        internal void RemoveConnection(ImpinjReader reader)
        {
            lock (mLock)
            {
                mConnections.Remove(reader);
            }
        }

        //----------------------------------------------------------------------------------------

        internal void SetGpo(ushort port, bool state)
        {
            lock (mLock)
            {
                mGpoStates[port] = state;
            }
        }

        //----------------------------------------------------------------------------------------

        internal List<string> GetTagsInField()
        {
            lock (mLock)
            {
                return mTagsInField.ToList();
            }
        }
    }
}

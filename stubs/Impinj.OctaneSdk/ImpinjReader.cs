// Stand-in for the Impinj Octane SDK (Impinj.OctaneSdk), which no package registry serves.
// Written only from how this program calls it (ImpinjTagReader.cs, ImpinjRfidDiagnosticsVM.cs).
// It reaches no network: Connect finds a reader only where a test has attached a
// TestReaderDevice at the address (see TestReaderDevice.cs); otherwise it throws
// OctaneSdkException. It never makes up tags: a read reports the tags the test put in the
// device's field.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Impinj.OctaneSdk
{
    /// <summary>
    /// The outcome of an asynchronous connect.
    /// </summary>
    public enum ConnectAsyncResult
    {
        /// <summary>The reader is connected.</summary>
        Success,
        /// <summary>No connection was made.</summary>
        Failure,
    }

    /// <summary>
    /// One Impinj RAIN RFID reader on the network, addressed by host name or IP address.
    /// </summary>
    public class ImpinjReader
    {
        private readonly object mLock = new object();
        private TestReaderDevice mDevice;
        private bool mIsRunning;
        private ReportMode mRunningReportMode;

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// Makes the reader object for the given address; nothing is contacted until Connect. The
        /// name only labels the object.
        /// </summary>
        public ImpinjReader(string address, string name)
        {
            Address = address;
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Raised when an asynchronous connect ends. Connect (the blocking one) does not raise it.</summary>
#pragma warning disable 0067
        public event Action<ImpinjReader, ConnectAsyncResult, string> ConnectAsyncComplete;
#pragma warning restore 0067

        /// <summary>Raised when the network link to a connected reader is lost; IsConnected is then false.</summary>
        public event Action<ImpinjReader> ConnectionLost;

        /// <summary>Raised when a connected reader sends its keep-alive message.</summary>
        public event Action<ImpinjReader> KeepaliveReceived;

        /// <summary>Raised with the tags read, as the reader's Report.Mode decides.</summary>
        public event Action<ImpinjReader, TagReport> TagsReported;

        //----------------------------------------------------------------------------------------

        /// <summary>The reader's host name or IP address.</summary>
        public string Address { get; }

        //----------------------------------------------------------------------------------------

        /// <summary>Whether a connection to the reader is open.</summary>
        public bool IsConnected
        {
            get
            {
                lock (mLock)
                {
                    return mDevice != null;
                }
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// Opens the connection; throws OctaneSdkException when no reader answers at Address.
        /// Does nothing when already connected.
        /// </summary>
        public void Connect()
        {
            var device = TestReaderDevice.Find(Address);
            if (device == null)
            {
                throw new OctaneSdkException($"Failed to connect to the reader at {Address}: no reader answered.");
            }

            lock (mLock)
            {
                if (mDevice != null)
                {
                    return;
                }
                mDevice = device;
                mIsRunning = false;
            }
            device.AddConnection(this);
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Closes the connection; does nothing when not connected.</summary>
        public void Disconnect()
        {
            TestReaderDevice device;
            lock (mLock)
            {
                device = mDevice;
                mDevice = null;
                mIsRunning = false;
            }
            device?.RemoveConnection(this);
        }

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// Starts reading. With Report.Mode Individual the tags in the field are reported at
        /// once; with BatchAfterStop they are reported by Stop.
        /// </summary>
        public void Start()
        {
            TestReaderDevice device;
            lock (mLock)
            {
                device = RequireConnected();
                if (mIsRunning)
                {
                    return;
                }
                mIsRunning = true;
                mRunningReportMode = device.CurrentSettings.Report.Mode;
            }

            if (mRunningReportMode != ReportMode.BatchAfterStop)
            {
                ReportTagsInField(device);
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// Stops reading. With Report.Mode BatchAfterStop the tags in the field are reported
        /// here, in one TagsReported call on the caller's thread. Does nothing when not reading.
        /// </summary>
        public void Stop()
        {
            TestReaderDevice device;
            ReportMode mode;
            lock (mLock)
            {
                device = RequireConnected();
                if (!mIsRunning)
                {
                    return;
                }
                mIsRunning = false;
                mode = mRunningReportMode;
            }

            if (mode == ReportMode.BatchAfterStop)
            {
                ReportTagsInField(device);
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Sets a general-purpose output, ports counting from 1.</summary>
        public void SetGpo(ushort port, bool state)
        {
            lock (mLock)
            {
                RequireConnected().SetGpo(port, state);
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The settings the reader works with now (a copy: change it and ApplySettings it).</summary>
        public Settings QuerySettings()
        {
            lock (mLock)
            {
                return RequireConnected().CurrentSettings.Copy();
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The reader's factory settings (a copy).</summary>
        public Settings QueryDefaultSettings()
        {
            lock (mLock)
            {
                return RequireConnected().DefaultSettings.Copy();
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The reader's power and sensitivity tables (a copy).</summary>
        public FeatureSet QueryFeatureSet()
        {
            lock (mLock)
            {
                return RequireConnected().FeatureSet.Copy();
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// Makes the given settings the reader's own. An antenna's MaxTxPower / MaxRxSensitivity
        /// is resolved to the table's highest power / most sensitive entry and written back into
        /// the given settings' TxPowerInDbm / RxSensitivityInDbm. Throws OctaneSdkException, and
        /// changes nothing, when an enabled antenna asks for a power or sensitivity that is not in
        /// the reader's tables.
        /// </summary>
        public void ApplySettings(Settings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            lock (mLock)
            {
                var device = RequireConnected();
                var txPowers = device.FeatureSet.TxPowers;
                var rxSensitivities = device.FeatureSet.RxSensitivities;

                foreach (var antenna in settings.Antennas.AntennaConfigs.Where(a => a.IsEnabled))
                {
                    if (!antenna.MaxTxPower && txPowers.Count > 0 && !txPowers.Any(t => t.Dbm == antenna.TxPowerInDbm))
                    {
                        throw new OctaneSdkException($"Antenna {antenna.PortNumber}: transmit power {antenna.TxPowerInDbm} dBm is not supported by the reader.");
                    }
                    if (!antenna.MaxRxSensitivity && rxSensitivities.Count > 0 && !rxSensitivities.Any(r => r.Dbm == antenna.RxSensitivityInDbm))
                    {
                        throw new OctaneSdkException($"Antenna {antenna.PortNumber}: receive sensitivity {antenna.RxSensitivityInDbm} dBm is not supported by the reader.");
                    }
                }

                foreach (var antenna in settings.Antennas.AntennaConfigs)
                {
                    if (antenna.MaxTxPower && txPowers.Count > 0)
                    {
                        antenna.TxPowerInDbm = txPowers.Max(t => t.Dbm);
                    }
                    if (antenna.MaxRxSensitivity && rxSensitivities.Count > 0)
                    {
                        antenna.RxSensitivityInDbm = rxSensitivities.Min(r => r.Dbm);
                    }
                }

                // The reader keeps the numbers only, so a later QuerySettings shows the flags off.
                var stored = settings.Copy();
                foreach (var antenna in stored.Antennas.AntennaConfigs)
                {
                    antenna.MaxTxPower = false;
                    antenna.MaxRxSensitivity = false;
                }
                device.CurrentSettings = stored;
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Called by the device when the link is lost: closes the connection and raises ConnectionLost.</summary>
        internal void OnConnectionLost()
        {
            lock (mLock)
            {
                mDevice = null;
                mIsRunning = false;
            }
            ConnectionLost?.Invoke(this);
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Called by the device when it sends a keep-alive.</summary>
        internal void OnKeepalive()
        {
            KeepaliveReceived?.Invoke(this);
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The connected device; throws OctaneSdkException when not connected. Call under mLock.</summary>
        private TestReaderDevice RequireConnected()
        {
            if (mDevice == null)
            {
                throw new OctaneSdkException($"The reader at {Address} is not connected.");
            }
            return mDevice;
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Raises TagsReported with the tags now in the device's field.</summary>
        private void ReportTagsInField(TestReaderDevice device)
        {
            var report = new TagReport();
            report.Tags.AddRange(device.GetTagsInField().Select(epc => new Tag(new TagData(epc))));
            TagsReported?.Invoke(this, report);
        }
    }
}

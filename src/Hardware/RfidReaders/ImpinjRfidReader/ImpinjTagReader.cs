/*
 * Wraps an Impinj Octane reader reached over the network as an ITagReader. Connect,
 * SetConfiguration and ReadTags form the main sequence: connect first, then apply settings, then
 * read. SetConfiguration always sets BatchAfterStop reporting, which ReadTags depends on: it
 * starts the reader, stops it with a one-shot timer, and waits for the single batch report that
 * follows the stop. Connection events are only logged, except a lost connection, which triggers a
 * disconnect. Dispose stops and disconnects the reader and detaches the handlers.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Impinj.OctaneSdk;

using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader
{
    public class ImpinjTagReader : ITagReader
    {
        private readonly ImpinjReader mReader;

        public string Model { get; } = "Impinj";
        public int MilliSecsToScan { get; set; } = 2000;

        public ImpinjTagReader(string ipAddress)
        {
            mReader = new ImpinjReader(ipAddress, "theReader");
            mReader.ConnectAsyncComplete += OnConnectionComplete;
            mReader.ConnectionLost += OnReaderConnectionLost;
            mReader.KeepaliveReceived += OnReaderKeepAliveReceived;
        }

        /// <summary>
        /// Returns Success when the reader is already connected or connects now, and
        /// HardwareCommFailure otherwise. Connection exceptions are swallowed, and logged only when
        /// writeLogs is set.
        /// </summary>
        public ConditionCodes Connect(bool writeLogs = true)
        {
            if (mReader.IsConnected)
            {
                Common.Log.Write("Already connected");
                return ConditionCodes.Success;
            }
            if (writeLogs)
            {
                Common.Log.Write($"Starting Impinj reader connection to {mReader.Address}");
            }

            try
            {
                mReader.Connect();
            }
            catch (Exception ex)
            {
                if (writeLogs)
                {
                    Common.Log.Write(ex);
                }
            }

            // With writeLogs off, a failed attempt leaves no log line, so silent retry loops do
            // not flood the log.
            if (writeLogs || mReader.IsConnected)
            {
                Common.Log.Write($"Reader connected state: {mReader.IsConnected}");
            }

            if (!mReader.IsConnected)
            {
                return ConditionCodes.HardwareCommFailure;
            }

            return ConditionCodes.Success;
        }

        /// <summary>
        /// Formats GPO modes, GPI enable flags, RF mode, search mode, session, report mode and
        /// per-antenna Rx/Tx power into a multi-line text for the log.
        /// </summary>
        private string LogInfo(Settings s, string header)
        {
            var bld = new StringBuilder(header + "\n");
            bld.Append("Outputs ");
            bld.AppendLine(string.Join(", ", s.Gpos.GpoConfigs.Select(c => $"{c.PortNumber}: {c.Mode}")));
            bld.Append("Inputs ");
            bld.AppendLine(string.Join(", ", s.Gpis.GpiConfigs.Select(c => $"{c.PortNumber}: {c.IsEnabled}")));

            bld.AppendLine($"RfMode: {s.RfMode}");
            bld.AppendLine($"SearchMode: {s.SearchMode}");
            bld.AppendLine($"Session: {s.Session}");
            bld.AppendLine($"Report: {s.Report.Mode}");
            bld.AppendLine(string.Join("; ", s.Antennas.AntennaConfigs.Select(ac => $"{ac.PortNumber}: Rx {ac.RxSensitivityInDbm} Tx {ac.TxPowerInDbm}")));
            return bld.ToString();
        }

        /// <summary>
        /// Ports below 1 throw; other values are cast to ushort. When the reader is disconnected,
        /// the call only logs a critical message and does not throw.
        /// </summary>
        public void SetGpOutput(int portNumber, bool state)
        {
            if (portNumber < 1)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (mReader.IsConnected)
            {
                Common.Log.Write($"Setting Impinj Gpio port {portNumber} to {state}");
                mReader.SetGpo((ushort)portNumber, state);
            }
            else
            {
                Common.Log.Write(Common.Log.Type.Critical, $"Impinj reader not connected");
            }
        }

        private void OnReaderKeepAliveReceived(ImpinjReader reader)
        {
            Common.Log.Write("Keep alive received");
        }

        // This is the event handler for ConnectionLost events.  ConnectionLost
        // events are fired when the ImpinjReader class detects that it has
        // lost its network connection to the reader.
        private void OnReaderConnectionLost(ImpinjReader reader)
        {
            Common.Log.Write("Reader connection lost");
            // Disconnects explicitly after a lost connection so IsConnected reads false, and a
            // later Connect call attempts a new connection.
            mReader.Disconnect();
        }

        // This is the event handler for ConnectAsyncComplete events.
        // ConnectAsyncComplete events are fired when the ImpinjReader class is
        // done with its background connection task.
        private void OnConnectionComplete(ImpinjReader reader, ConnectAsyncResult result, string errorMessage)
        {
            Common.Log.Write($"Connection result {result}, errorMessage {errorMessage}");
        }

        /// <summary>
        /// Stop and Disconnect each sit in their own try block, so a failed Stop does not prevent
        /// the disconnect. The event handlers are detached between the two.
        /// </summary>
        public void Dispose()
        {
            Common.Log.Write("Disposing portal reader");
            if (mReader != null)
            {
                try
                {
                    if (mReader.IsConnected)
                    {
                        mReader.Stop();
                    }
                }
                catch (Exception ex)
                {
                    Common.Log.Write(ex.Message);
                }

                mReader.ConnectionLost -= OnReaderConnectionLost;
                mReader.ConnectAsyncComplete -= OnConnectionComplete;
                mReader.KeepaliveReceived -= OnReaderKeepAliveReceived;

                try
                {
                    if (mReader.IsConnected)
                    {
                        mReader.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    Common.Log.Write(ex.Message);
                }
            }
        }

        /// <summary>
        /// Blocks the caller for up to millisecToRead + 2000 ms. For example, 2000 gives a 2 s read
        /// window and a 4 s wait limit. The result comes from the first-arriving tag report, or
        /// null when the reader is disconnected or no report arrives in time.
        /// </summary>
        public RfidReadSet ReadTags(int millisecToRead)
        {
            RfidReadSet result = null;

            using (var resetEvent = new ManualResetEvent(false))
            {
                // Please be aware that in the vast majority of cases, the code
                // in `TagsReportedHandler` is executed on a different thread
                // than is the code following `Start()`.  However, in rare
                // circumstances it is possible for `TagsReportedHandler` to
                // be called within or before the call to `Start()`.
                //
                // As such, it's best to design your implementation of
                // `TagsReportedHandler` to always lock around a critical
                // section for thread safety.  However, to keep this example
                // simple, we've omitted such locking here.
                if (mReader.IsConnected)
                {
                    Common.Log.Write($"Starting impinj tag read operation for {millisecToRead} millisec");
                    mReader.TagsReported += Report;

                    // Start reading.
                    try
                    {
                        // If Start throws, the local handler is detached before rethrowing so it
                        // does not stay attached to the shared reader.
                        mReader.Start();
                    }
                    catch
                    {
                        mReader.TagsReported -= Report;
                        throw;
                    }


                    // The timer stops the reader after the read window. With BatchAfterStop
                    // reporting, that stop is what makes the reader deliver the report that sets
                    // resetEvent.
                    var stopReadTimer = new Common.Timers.OneShotTimer((timer) =>
                    {
                        Common.Log.Write("Impinj tag read operation time completed, stopping reader");
                        timer.Dispose();
                        mReader.Stop();
                    }, millisecToRead);
                    stopReadTimer.Start();
                }
                else
                {
                    Common.Log.Write(Common.Log.Type.Critical, $"Impinj reader not connected");
                    // Signalling immediately makes the wait below return at once, leaving result
                    // null.
                    resetEvent.Set();
                }

                // On timeout the reader is stopped again so it is not left reading. result stays
                // null unless a report arrives before the handler is removed.
                if (!resetEvent.WaitOne(millisecToRead + 2000)) // Give another 2 seconds for stop to complete and report data to be called before giving up
                {
                    Common.Log.Write(Common.Log.Type.Error, $"Timed out waiting for reader tag report");
                    mReader.Stop();
                }

                // Remove the event handler, otherwise it might be called a
                // second time if `ReadTags` is called twice.
                mReader.TagsReported -= Report;

                // Each report replaces result with one RfidTagReadInfo per tag EPC in hex, with
                // its three numeric fields set to -1, and then releases the waiting thread.
                void Report(ImpinjReader reader, TagReport report)
                {
                    var tags = report.Tags.Select(t => t.Epc.ToHexString()).ToList();
                    Common.Log.Write($"{report.Tags.Count} Tags reported:\n{string.Join("\n", tags)}");

                    result = new RfidReadSet(report.Tags.Select(t => new RfidTagReadInfo(t.Epc.ToHexString(), -1, -1, -1)));
                    resetEvent.Set();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the exception message instead of throwing, so callers always get displayable
        /// text.
        /// </summary>
        public string GetReaderInfo()
        {
            try
            {
                var readerSettings = mReader.QuerySettings();
                var info = LogInfo(readerSettings, "current settings");
                return info;
            }
            catch (Exception ex)
            {
                Common.Log.Write(ex);
                return ex.Message;
            }
        }

        public void ConfigureRegion() { }

        /// <summary>
        /// The reader's current antenna powers, in the form <see cref="SetConfiguration"/> takes.
        /// </summary>
        public string GetConfigurationString()
        {
            // Captures only port number, Tx power and Rx sensitivity per antenna, and serializes
            // them with the same serializer SetConfiguration reads.
            var config = new ImpinjReaderSettings();
            config.AntennaSettings.AddRange(mReader.QuerySettings().Antennas.AntennaConfigs.Select(ac =>
                new ImpinjAntennaSettings { Port = ac.PortNumber, TxDbm = ac.TxPowerInDbm, RxDbm = ac.RxSensitivityInDbm }));
            return ImpinjReaderSettingsSerializer.SerializeToString(config);
        }

        /// <summary>
        /// Always starts from the reader's factory defaults, so settings applied earlier are not
        /// kept. A null string uses the defaults, and a string that fails to deserialize is logged
        /// and also falls back to the defaults.
        /// </summary>
        public void SetConfiguration(string serializedConfigString)
        {
            var settings = mReader.QueryDefaultSettings();
            Common.Log.Write(LogInfo(settings, "Default settings"));

            settings.Report.Mode = ReportMode.BatchAfterStop;

            ImpinjReaderSettings config = null;
            if (serializedConfigString != null)
            {
                try
                {
                    config = ImpinjReaderSettingsSerializer.DeserializeFromString(serializedConfigString);
                    Common.Log.Write(config.LogInfo());
                }
                catch (Exception ex)
                {
                    Common.Log.Write(ex.Message);
                }
            }
            else
            {
                Common.Log.Write("No custom rfid settings provided, using device defaults");
            }

            // Adjust antenna powers as specified
            if (config?.AntennaSettings != null)
            {
                foreach (ImpinjAntennaSettings antenna in config.AntennaSettings)
                {
                    // Only ports 1 to 4 that already exist in the default antenna list are
                    // changed; other entries are ignored without notice.
                    if (antenna.Port >= 1 && antenna.Port <= 4)
                    {
                        var antPorts = settings.Antennas.AntennaConfigs.FirstOrDefault(ac => ac.PortNumber == antenna.Port);
                        if (antPorts != null)
                        {
                            antPorts.TxPowerInDbm = antenna.TxDbm;
                            antPorts.RxSensitivityInDbm = antenna.RxDbm;
                        }
                    }
                }
            }

            // If applying the settings fails, fresh defaults with BatchAfterStop are applied
            // instead. A failure on that second attempt propagates to the caller.
            try
            {
                Common.Log.Write(LogInfo(settings, "Reader settings"));
                mReader.ApplySettings(settings);
            }
            catch (Exception ex)
            {
                Common.Log.Write(ex.Message);
                if (config != null)
                {
                    Common.Log.Write("Failed to configure reader with custom settings, attempting to use defaults");
                }

                // Try again to use default settings
                settings = mReader.QueryDefaultSettings();
                settings.Report.Mode = ReportMode.BatchAfterStop;
                Common.Log.Write(LogInfo(settings, "Default settings"));
                mReader.ApplySettings(settings);
            }
        }

        /// <summary>
        /// Exposes the underlying Octane reader object to code in the same assembly.
        /// </summary>
        internal ImpinjReader GetReader()
        {
            return mReader;
        }
    }
}

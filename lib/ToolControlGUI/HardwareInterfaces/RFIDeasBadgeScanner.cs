using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlSystem.Enums;

namespace ToolControlGUI.HardwareInterfaces
{
    /// <summary>
    /// Listens to the RFIDeas pcProx USB badge readers through the vendor's pcProxAPI library:
    /// each reader is polled for the card it holds, and a card newly presented is published as a
    /// <see cref="UserScanReceivedEvent"/>. The reader whose device id is
    /// <see cref="SecondaryScannerId"/> reports as the door reader, the others as the computer's.
    /// Without the library or a reader (e.g. a machine without the hardware) it finds none, logs
    /// it and reads nothing.
    /// </summary>
    public class RFIDeasBadgeScanner : IDisposable
    {
        private const string PCPROX_LIBRARY = "pcProxAPI.dll";
        private const int POLL_INTERVAL_MILLISECONDS = 250;
        private const int ID_BUFFER_BYTES = 32;

        /// <summary>How long the same card must be away from a reader before it counts as presented again.</summary>
        private static readonly TimeSpan RepeatHoldOff = TimeSpan.FromSeconds(2);

        [DllImport(PCPROX_LIBRARY, EntryPoint = "usbConnect")]
        private static extern short UsbConnect();

        [DllImport(PCPROX_LIBRARY, EntryPoint = "USBDisconnect")]
        private static extern short UsbDisconnect();

        [DllImport(PCPROX_LIBRARY, EntryPoint = "GetDevCnt")]
        private static extern short GetDevCnt();

        [DllImport(PCPROX_LIBRARY, EntryPoint = "SetActDev")]
        private static extern short SetActDev(short deviceIndex);

        [DllImport(PCPROX_LIBRARY, EntryPoint = "GetDID")]
        private static extern short GetDID();

        /// <summary>Copies the card id the active reader holds into the buffer (least significant byte first); answers its number of bits, 0 without a card.</summary>
        [DllImport(PCPROX_LIBRARY, EntryPoint = "GetActiveID")]
        private static extern short GetActiveID(byte[] buffer, short bufferSize);

        private readonly IEventAggregator mEventManager;
        private readonly object mLockObject = new object();
        private readonly Dictionary<int, (string Card, DateTime LastSeen)> mLastCards = new Dictionary<int, (string, DateTime)>();
        private readonly Thread mPollThread;
        private volatile bool mDisposed;

        //---------------------------------------------------------------------------------------------
        /// <param name="eventManager">Where scans are published.</param>
        /// <param name="secondaryScannerId">The device id of the door reader; -1 when none is configured.</param>
        public RFIDeasBadgeScanner(IEventAggregator eventManager, int secondaryScannerId)
        {
            mEventManager = eventManager;
            SecondaryScannerId = secondaryScannerId;
            ConnectedDeviceIds = new List<int>();

            try
            {
                UsbConnect();
                int count = GetDevCnt();
                for (short index = 0; index < count; index++)
                {
                    SetActDev(index);
                    ConnectedDeviceIds.Add(GetDID());
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
            {
                Log.Write(Log.Type.Warning, $"RFIDeas badge readers unavailable ({PCPROX_LIBRARY}: {ex.Message})");
                return;
            }

            Log.Write($"RFIDeas badge readers found: {ConnectedDeviceIds.Count} ({string.Join(",", ConnectedDeviceIds)}), door reader {SecondaryScannerId}");
            if (ConnectedDeviceIds.Count == 0)
            {
                return;
            }
            mPollThread = new Thread(PollReaders) { IsBackground = true, Name = "RFIDeasBadgeScanner" };
            mPollThread.Start();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The device ids of the readers connected when the scanner started.</summary>
        public List<int> ConnectedDeviceIds { get; }

        public int NumScannersAvailable => ConnectedDeviceIds.Count;

        /// <summary>The device id of the door reader (-1 for none).</summary>
        public int SecondaryScannerId { get; set; }

        /// <summary>Whether the door reader is among the connected ones.</summary>
        public bool SecondaryScannerIdentified => SecondaryScannerId != -1 && ConnectedDeviceIds.Contains(SecondaryScannerId);

        //---------------------------------------------------------------------------------------------
        public void Dispose()
        {
            mDisposed = true;
            mPollThread?.Join(2 * POLL_INTERVAL_MILLISECONDS);
            if (mPollThread != null)
            {
                try
                {
                    lock (mLockObject)
                    {
                        UsbDisconnect();
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The card id as the badge number: the id's bytes read as one unsigned number, in decimal.</summary>
        public static string CardIdToBadge(byte[] buffer, int bits)
        {
            int bytes = Math.Min((bits + 7) / 8, 8);
            ulong value = 0;
            for (int i = bytes - 1; i >= 0; i--)
            {
                value = (value << 8) | buffer[i];
            }
            if (bits < 64)
            {
                value &= (1UL << bits) - 1;
            }
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        private void PollReaders()
        {
            var buffer = new byte[ID_BUFFER_BYTES];
            while (!mDisposed)
            {
                for (short index = 0; index < ConnectedDeviceIds.Count && !mDisposed; index++)
                {
                    try
                    {
                        int bits;
                        lock (mLockObject)
                        {
                            SetActDev(index);
                            Array.Clear(buffer, 0, buffer.Length);
                            bits = GetActiveID(buffer, ID_BUFFER_BYTES);
                        }
                        if (bits > 0)
                        {
                            OnCardRead(ConnectedDeviceIds[index], CardIdToBadge(buffer, bits));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(Log.Type.Error, $"RFIDeas reader {index} failed: {ex.Message}");
                    }
                }
                Thread.Sleep(POLL_INTERVAL_MILLISECONDS);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnCardRead(int deviceId, string card)
        {
            DateTime now = DateTime.UtcNow;
            bool isNew = !mLastCards.TryGetValue(deviceId, out var last) || last.Card != card || now - last.LastSeen > RepeatHoldOff;
            mLastCards[deviceId] = (card, now);
            if (!isNew)
            {
                return;
            }
            UserScanSources source = deviceId == SecondaryScannerId ? UserScanSources.DoorBadgeReader : UserScanSources.ComputerBadgeReader;
            var scan = new UserScanData(card, source, deviceId);
            Log.Write("Badge scan: " + scan.LogInfo());
            mEventManager.GetEvent<UserScanReceivedEvent>().Publish(scan);
        }
    }
}

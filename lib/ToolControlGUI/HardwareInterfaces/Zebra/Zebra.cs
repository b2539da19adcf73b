using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Common;

namespace ToolControlGUI.HardwareInterfaces.Zebra
{
    /// <summary>
    /// A Zebra barcode scanner on a serial port (USB CDC) speaking SSI (see <see cref="SsiPacket"/>):
    /// it aims, starts and stops a scan session on command, and hands each decoded barcode to
    /// the callback. Made by <see cref="ScannerFactory"/>.
    /// </summary>
    public class Zebra : IDisposable
    {
        private const int BAUD_RATE = 9600;

        private readonly SerialPort mPort;
        private readonly Action<string> mBarcodeCallback;
        private readonly List<byte> mReceived = new List<byte>();
        private readonly List<byte> mDecodeData = new List<byte>();
        private readonly object mLockObject = new object();

        //---------------------------------------------------------------------------------------------
        /// <summary>Opens the scanner on the port; throws when the port cannot be opened.</summary>
        internal Zebra(string portName, Action<string> barcodeCallback)
        {
            PortName = portName;
            mBarcodeCallback = barcodeCallback;
            mPort = new SerialPort(portName, BAUD_RATE, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = 500,
                WriteTimeout = 500
            };
            mPort.DataReceived += OnDataReceived;
            mPort.Open();
            Log.Write($"Zebra scanner opened on {portName}");
        }

        //---------------------------------------------------------------------------------------------
        public string PortName { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Turns the aiming pattern on (a placement guide).</summary>
        public void AimOn()
        {
            Send(SsiPacket.AIM_ON);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts a scan session, as pulling the trigger does.</summary>
        public void DevicePullTrigger()
        {
            Send(SsiPacket.START_SESSION);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Ends the scan session, as releasing the trigger does.</summary>
        public void DeviceReleaseTrigger()
        {
            Send(SsiPacket.STOP_SESSION);
        }

        //---------------------------------------------------------------------------------------------
        public void Dispose()
        {
            mPort.DataReceived -= OnDataReceived;
            try
            {
                if (mPort.IsOpen)
                {
                    mPort.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            mPort.Dispose();
            ScannerFactory.Release(PortName);
            Log.Write($"Zebra scanner on {PortName} closed");
        }

        //---------------------------------------------------------------------------------------------
        private void Send(byte opcode)
        {
            byte[] bytes = SsiPacket.HostCommand(opcode).ToBytes();
            lock (mLockObject)
            {
                mPort.Write(bytes, 0, bytes.Length);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var incoming = new byte[mPort.BytesToRead];
                int count = mPort.Read(incoming, 0, incoming.Length);
                List<string> barcodes;
                lock (mLockObject)
                {
                    mReceived.AddRange(incoming.Take(count));
                    barcodes = ProcessPackets();
                }
                foreach (string barcode in barcodes)
                {
                    mBarcodeCallback?.Invoke(barcode);
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Error, $"Zebra scanner on {PortName}: {ex.Message}");
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Takes the whole packets received, acknowledging each, and answers the barcodes they complete.</summary>
        private List<string> ProcessPackets()
        {
            var barcodes = new List<string>();
            while (true)
            {
                SsiPacket packet = SsiPacket.TakeFrom(mReceived, out bool corrupt);
                if (corrupt)
                {
                    byte[] nak = SsiPacket.HostCommand(SsiPacket.CMD_NAK).ToBytes();
                    mPort.Write(nak, 0, nak.Length);
                    continue;
                }
                if (packet == null)
                {
                    return barcodes;
                }
                if (packet.Opcode == SsiPacket.CMD_ACK || packet.Opcode == SsiPacket.CMD_NAK)
                {
                    continue;
                }
                byte[] ack = SsiPacket.HostCommand(SsiPacket.CMD_ACK).ToBytes();
                mPort.Write(ack, 0, ack.Length);
                if (packet.Opcode == SsiPacket.DECODE_DATA && packet.Data.Length > 0)
                {
                    // The first data byte is the barcode type; the rest is the barcode.
                    mDecodeData.AddRange(packet.Data.Skip(1));
                    if ((packet.Status & SsiPacket.STATUS_CONTINUATION) == 0)
                    {
                        barcodes.Add(Encoding.ASCII.GetString(mDecodeData.ToArray()));
                        mDecodeData.Clear();
                    }
                }
            }
        }
    }
}

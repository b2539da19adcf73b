using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolControlGUI.HardwareInterfaces.Zebra
{
    /// <summary>
    /// A packet of Zebra's Simple Serial Interface (SSI): length (the bytes before the checksum),
    /// opcode, message source (0 decoder, 4 host), status, data, and a two-byte checksum (the
    /// two's complement of the sum of the other bytes, high byte first).
    /// </summary>
    public class SsiPacket
    {
        public const byte SOURCE_DECODER = 0x00;
        public const byte SOURCE_HOST = 0x04;

        /// <summary>Status bit: more packets of the same message follow.</summary>
        public const byte STATUS_CONTINUATION = 0x02;

        public const byte AIM_OFF = 0xC4;
        public const byte AIM_ON = 0xC5;
        public const byte CMD_ACK = 0xD0;
        public const byte CMD_NAK = 0xD1;
        public const byte START_SESSION = 0xE4;
        public const byte STOP_SESSION = 0xE5;
        public const byte DECODE_DATA = 0xF3;

        public byte Opcode { get; }
        public byte Source { get; }
        public byte Status { get; }
        public byte[] Data { get; }

        //---------------------------------------------------------------------------------------------
        public SsiPacket(byte opcode, byte source, byte status, byte[] data = null)
        {
            Opcode = opcode;
            Source = source;
            Status = status;
            Data = data ?? new byte[0];
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A command from the host.</summary>
        public static SsiPacket HostCommand(byte opcode)
        {
            return new SsiPacket(opcode, SOURCE_HOST, 0);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The packet's bytes on the wire.</summary>
        public byte[] ToBytes()
        {
            var bytes = new List<byte> { (byte)(4 + Data.Length), Opcode, Source, Status };
            bytes.AddRange(Data);
            int checksum = -bytes.Sum(b => (int)b) & 0xFFFF;
            bytes.Add((byte)(checksum >> 8));
            bytes.Add((byte)(checksum & 0xFF));
            return bytes.ToArray();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Takes the first whole packet from the start of the buffer: answers it and removes its
        /// bytes, or answers null and leaves the buffer when the packet is not complete yet. A
        /// packet with a wrong checksum is removed and answered as null with
        /// <paramref name="corrupt"/> set.
        /// </summary>
        public static SsiPacket TakeFrom(List<byte> buffer, out bool corrupt)
        {
            corrupt = false;
            if (buffer.Count < 1)
            {
                return null;
            }
            int length = buffer[0];
            if (length < 4)
            {
                buffer.RemoveAt(0);
                corrupt = true;
                return null;
            }
            if (buffer.Count < length + 2)
            {
                return null;
            }
            byte[] packet = buffer.Take(length + 2).ToArray();
            buffer.RemoveRange(0, length + 2);
            int expected = -packet.Take(length).Sum(b => (int)b) & 0xFFFF;
            int actual = packet[length] << 8 | packet[length + 1];
            if (expected != actual)
            {
                corrupt = true;
                return null;
            }
            return new SsiPacket(packet[1], packet[2], packet[3], packet.Skip(4).Take(length - 4).ToArray());
        }
    }
}

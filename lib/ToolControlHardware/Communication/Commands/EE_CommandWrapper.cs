using System;

namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// The packet the boards exchange, over serial (battery control board) and TCP (lock boards):
    /// <code>
    /// 0xAA | command u16 LE | data length u32 LE | data | sum | 0x55
    /// </code>
    /// The middle part (command, length, data) is the "EE command" built by
    /// <see cref="CreateEECommand"/>; sum is the low byte of the sum of its bytes.
    /// <see cref="CreatePacket"/> builds the whole packet and <see cref="ParsePacket"/> finds one in
    /// received bytes.
    /// </summary>
    public static class EE_CommandWrapper
    {
        private const byte START_BYTE = 0xAA;
        private const byte STOP_BYTE = 0x55;
        private const int EE_HEADER_SIZE = 6;                       // command u16 + length u32
        private const int PACKET_OVERHEAD = 1 + EE_HEADER_SIZE + 2; // start, header, sum, stop
        /// <summary>Longer lengths are taken for a false start byte rather than waited for.</summary>
        private const int MAX_DATA_LENGTH = 0x100000;

        //---------------------------------------------------------------------------------------------
        /// <summary>Command u16 LE, data length u32 LE, then the data (null counts as empty).</summary>
        public static byte[] CreateEECommand(HardwareCommands command, byte[] data)
        {
            data = data ?? new byte[0];
            var ee = new byte[EE_HEADER_SIZE + data.Length];
            ee[0] = (byte)command;
            ee[1] = (byte)((ushort)command >> 8);
            for (int i = 0; i < 4; i++)
            {
                ee[2 + i] = (byte)(data.Length >> (8 * i));
            }
            Buffer.BlockCopy(data, 0, ee, EE_HEADER_SIZE, data.Length);
            return ee;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The whole packet: start byte, EE command, sum, stop byte.</summary>
        public static byte[] CreatePacket(HardwareCommands command, byte[] data)
        {
            byte[] ee = CreateEECommand(command, data);
            var packet = new byte[ee.Length + 3];
            packet[0] = START_BYTE;
            Buffer.BlockCopy(ee, 0, packet, 1, ee.Length);
            packet[packet.Length - 2] = Sum(ee, 0, ee.Length);
            packet[packet.Length - 1] = STOP_BYTE;
            return packet;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Looks for the first valid packet in <c>buffer[offset .. offset + count)</c>. Returns the
        /// number of bytes the caller may drop: the <paramref name="skipped"/> bytes before a start
        /// byte (garbage, or start bytes whose length, sum or stop byte was wrong) plus the packet
        /// when one was found (then <paramref name="data"/> is not null). A packet still arriving
        /// is kept: 0 means wait for more bytes.
        /// </summary>
        public static int ParsePacket(byte[] buffer, int offset, int count, out int skipped, out HardwareCommands command, out byte[] data)
        {
            command = 0;
            data = null;
            for (skipped = 0; skipped < count; skipped++)
            {
                int start = offset + skipped;
                if (buffer[start] != START_BYTE)
                    continue;
                if (count - skipped < PACKET_OVERHEAD)
                    return skipped;

                uint length = BitConverter.ToUInt32(buffer, start + 3);
                if (length > MAX_DATA_LENGTH)
                    continue;
                int packetLength = (int)length + PACKET_OVERHEAD;
                if (count - skipped < packetLength)
                    return skipped;
                if (buffer[start + packetLength - 1] != STOP_BYTE ||
                    buffer[start + packetLength - 2] != Sum(buffer, start + 1, EE_HEADER_SIZE + (int)length))
                    continue;

                command = (HardwareCommands)(buffer[start + 1] | buffer[start + 2] << 8);
                data = new byte[length];
                Buffer.BlockCopy(buffer, start + 1 + EE_HEADER_SIZE, data, 0, (int)length);
                return skipped + packetLength;
            }
            return count;
        }

        //---------------------------------------------------------------------------------------------
        private static byte Sum(byte[] bytes, int offset, int count)
        {
            int sum = 0;
            for (int i = offset; i < offset + count; i++)
            {
                sum += bytes[i];
            }
            return (byte)sum;
        }
    }
}

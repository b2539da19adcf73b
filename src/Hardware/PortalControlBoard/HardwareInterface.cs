/*
 * Frames the portal board's serial traffic at 9600 baud and caps outgoing data at 54 bytes per
 * CommandSend. Incoming bytes collect in the base class's circular buffer.
 * SearchCircularBufferForValidPackets cuts them into seven-bit SOH-to-EOT packets and passes each
 * one to BroadcastIfValidPacket. That method checks the addresses, framing and two-character
 * check, then broadcasts either an ACK/NAK reply or a data payload, and acknowledges each accepted
 * data packet.
 */
using Common;
using System;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.PortalControlBoard
{
    /// <summary>
    /// data bit 0 through 6
    /// part numbers 532114 and 553620
    /// </summary>
    public class HardwareInterface : AbstractSerialPortHardware
    {
        public const byte C_ADDR = 0x21;                        // the Caller ID is always 33 Decimal/21 Hex
        public const byte T_ADDR = 0x21;                        // the Termination ID is always 33 Decimal/21 Hex

        // UART Codes
        public const byte SOH = 0x01;
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte EOT = 0x04;
        public const byte ENQ = 0x05;
        public const byte ACK = 0x06;
        public const byte BEL = 0x07;
        public const byte BS = 0x08;

        public const byte ENABLE_NUM_PAD = 0x09;
        public const byte FIELD_HIDE_MODE = 0x0B;
        public const byte CLEAR_LCD = 0x0C;
        public const byte SO = 0x0E;
        public const byte DATA_TO_AUX = 0x0F;
        public const byte SHOW_AUX_ON_LCD = 0x12;
        public const byte HIDE_AUX_ON_LCD = 0x14;
        public const byte NAK = 0x15;                           // the request has been rejected by the board
        public const byte SYN = 0x16;
        public const byte ENABLE_BAR_CODE = 0x17;               // enables the barcode scanner for inputs
        public const byte DISABLE_BAR_CODE = 0x18;              // disables the barcode scanner for inputs
        public const byte SET_SWITCH_MODE = 0x1A;
        public const byte EVENT_HEADER = 0x1A;
        public const byte ACTUATE_SOLENOID = 0x1C;              // operates the door solenoid
        public const byte REQUEST_MODE = 0x1D;                  // returns the mode and state of the board
        public const byte REQUEST_SWITCHES = 0x1E;              // returns the switch states (has to be enabled for events first)
        public const byte JOG_MOTOR = 0x1F;                     // operates the microswitch opener
        public const byte ASCII_SPACE = 0x20;

        /// <summary>
        /// A full 40-byte LCD frame becomes 52 bytes once SendCommand adds its 12 framing bytes,
        /// which stays under this cap.
        /// </summary>
        public const int MAX_PACKET_SEND_SIZE = 54;

        public HardwareInterface(string comPortName)
            : base(9600, comPortName, "Portal Control Board", ConditionLocations.ControlBoardHardware)
        { }

        public override void CommandSend(HardwareCommands command, byte[] data)
        {
            // Oversized data is rejected with a ToolControlException carrying
            // PortalControlBoardCommError before anything reaches the base send.
            if (data.Length > MAX_PACKET_SEND_SIZE)
            {
                var message = String.Format("Data length {0} exceeds board receive buffer size of {1}", data.Length, MAX_PACKET_SEND_SIZE);
                ConditionInfo info = new ConditionInfo(ConditionCodes.PortalControlBoardCommError, ConditionLocations.ControlBoardHAL, message);
                throw new ToolControlException(info);
            }
            base.CommandSend(command, data);
        }

        /// <summary>
        /// SendCommand and RequestCommand replace each outgoing byte with the entry at its low
        /// seven bits, so only indices 0 to 127 are read.
        /// </summary>
        public static readonly byte[] ODD_PARITY_LOOKUP_TABLE =
        {
            0x80,0x01,0x02,0x83,0x04,0x85,0x86,0x07,
            0x08,0x89,0x8A,0x0B,0x8C,0x0D,0x0E,0x8F,
            0x10,0x91,0x92,0x13,0x94,0x15,0x16,0x97,
            0x98,0x19,0x1A,0x9B,0x1C,0x9D,0x9E,0x1F,
            0x20,0xA1,0xA2,0x23,0xA4,0x25,0x26,0xA7,
            0xA8,0x29,0x2A,0xAB,0x2C,0xAD,0xAE,0x2F,
            0xB0,0x31,0x32,0xB3,0x34,0xB5,0xB6,0x37,
            0x38,0xB9,0xBA,0x3B,0xBC,0x3D,0x3E,0xBF,
            0x40,0xC1,0xC2,0x43,0xC4,0x45,0x46,0xC7,
            0xC8,0x49,0x4A,0xCB,0x4C,0xCD,0xCE,0x4F,
            0xD0,0x51,0x52,0xD3,0x54,0xD5,0xD6,0x57,
            0x58,0xD9,0xDA,0x5B,0xDC,0x5D,0x5E,0xDF,
            0xE0,0x61,0x62,0xE3,0x64,0xE5,0xE6,0x67,
            0x68,0xE9,0xEA,0x6B,0xEC,0x6D,0x6E,0xEF,
            0x70,0xF1,0xF2,0x73,0xF4,0x75,0x76,0xF7,
            0xF8,0x79,0x7A,0xFB,0x7C,0xFD,0xFE,0x7F,
        };

        protected override void SearchCircularBufferForValidPackets()
        {
            #region discard until get start of our response packet

            int sizeCount = 0;
            int runningCrcCount = 0;
            // The scan runs from the oldest unconsumed byte up to the put index. mGetIndex only
            // moves past junk or a finished packet, so a packet whose EOT has not yet arrived is
            // scanned again from its SOH on the next call.
            int currentIndex = mGetIndex;

            bool sohFound = false;
            int sohIndex = 0;

            while (currentIndex != mPutIndex)
            {
                // Bit 7 is masked off before any comparison, so framing codes match regardless of
                // that bit.
                int value = mReadBuffer[currentIndex] & 0x7F;
                ++sizeCount;

                if (value == SOH)                                               // found the ctrl-A start of header code
                {
                    sohFound = true;
                    sohIndex = currentIndex;
                    // A new SOH drops any unfinished candidate and restarts both the running XOR
                    // and the count at this byte.
                    runningCrcCount = value;
                    sizeCount = 1;
                }
                else if (value == EOT)
                {
                    if (sohFound)
                    {
                        // The count covers the bytes from the last SOH through this EOT.
                        byte[] payload = new byte[sizeCount];
                        if (sizeCount > 0)
                        {
                            int from = sohIndex;
                            int to = currentIndex;
                            int offset = 0;
                            // When the packet wraps past the buffer end, the tail from SOH is
                            // copied first and the rest from index 0. For example, with SOH three
                            // bytes before the end and EOT at index 2, a size of 6 splits as 3 +
                            // 3.
                            if (from > to)
                            {
                                Array.Copy(mReadBuffer, from, payload, offset, CIRCULAR_BUFFER_SIZE - from);
                                offset = CIRCULAR_BUFFER_SIZE - from;
                                from = 0;
                                sizeCount -= offset;
                            }
                            Array.Copy(mReadBuffer, from, payload, offset, sizeCount);
                        }

                        for (int j = 0; j < payload.Length; ++j)
                        {
                            payload[j] &= 0x7F;
                        }

                        // runningCrcCount holds the XOR of every byte from SOH up to but not
                        // including EOT, with the check characters included.
                        BroadcastIfValidPacket(payload, runningCrcCount);
                    }
                    else
                    {
                        // An EOT with no open SOH is reported as an empty poll payload and
                        // acknowledged.
                        BroadCastReceivedPacket(HardwareCommands.HARDWARE_COMMAND_CBI_POLL_REQUEST, new byte[0]);
                        SendAckPacket();
                    }

                    sohFound = false;
                    sizeCount = 0;

                    // Consumption moves past the EOT whether or not the packet validated, and the
                    // loop keeps going, so one call can handle several packets.
                    mGetIndex = (currentIndex + 1) & CBUFF_INDEX_MASK;
                    mBufferedBytes = (mPutIndex - 1 - mGetIndex) & CBUFF_INDEX_MASK;
                }
                else
                {
                    if (sohFound)
                    {
                        runningCrcCount ^= value;
                    }
                    else
                    {
                        sizeCount = 0;

                        mGetIndex = (currentIndex + 1) & CBUFF_INDEX_MASK;
                        mBufferedBytes = (mPutIndex - 1 - mGetIndex) & CBUFF_INDEX_MASK;
                    }
                }
                currentIndex = ((currentIndex + 1) & CBUFF_INDEX_MASK);
            }
            #endregion
        }

        /// <summary>
        /// the actual data executing the command is represented as follows:
        /// field description:      SOH     FROM    TO      DATA    CRC     ETX
        /// hex value:              01      21      21      see bellow      ETX
        /// response:               00      (NAK | ACK)
        /// </summary>
        private void BroadcastIfValidPacket(byte[] packet, int runningCrc)
        {
            int size = packet.Length;
            // Packets that are too short, or that lack SOH and the two address bytes, are dropped
            // silently.
            if (size < 5 || packet[0] != SOH || packet[1] != T_ADDR || packet[2] != C_ADDR)
            {
                return;
            }

            // A five-byte reply (SOH, address, address, ACK or NAK, EOT) is passed on as a
            // one-byte payload under the send-request command, which is the form RequestCommand
            // expects.
            if (size == 5 && (packet[3] == ACK || packet[3] == NAK))
            {
                BroadCastReceivedPacket(HardwareCommands.HARDWARE_COMMAND_CBI_SEND_REQUEST, new [] { packet[3] });
                return;
            }

            // A data packet needs at least eight framing bytes: SOH, two addresses, STX, ETX, two
            // check characters and EOT. Its payload is therefore the size minus 8, starting after
            // STX.
            if (size < 8 || packet[3] != STX || packet[size - 4] != ETX)
            {
                return;
            }

            byte crcByteHigh = packet[size - 2];
            byte crcByteLow = packet[size - 3];

            // XORing the two check characters back out leaves the XOR of SOH through ETX, the same
            // range SendCommand covers when it builds a frame.
            runningCrc ^= crcByteLow;
            runningCrc ^= crcByteHigh;

            // Bits 4 to 6 and bits 0 to 3 each become a character from 0x30 upward; for example,
            // 0x5A gives 0x35 and 0x3A. The first received character is compared with the high
            // part, matching the order SendCommand writes them.
            int checkCrcHigh = ((runningCrc & 0x70) >> 4) | 0x30;
            int checkCrcLow = (runningCrc & 0x0F) | 0x30;

            if (crcByteLow == checkCrcHigh && crcByteHigh == checkCrcLow)
            {
                byte[] retVal = new byte[size - 8];
                Array.Copy(packet, 4, retVal, 0, retVal.Length);
                BroadCastReceivedPacket(HardwareCommands.HARDWARE_COMMAND_CBI_POLL_REQUEST, retVal);
                // Only packets that pass the check are acknowledged; a mismatch is logged and gets
                // no reply.
                SendAckPacket();
            }
            else
            {
                Log.Write(Log.Type.WARNING, "Crc mismatch, packet discarded");
            }
        }

        private void SendAckPacket()
        {
            CommandSend(HardwareCommands.HARDWARE_COMMAND_CBI_SEND_ACK, new[] { SOH, T_ADDR, C_ADDR, ACK, EOT });
        }
    }
}

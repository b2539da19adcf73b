/*
 * One data-frame step for the portal board. The constructor builds the complete wire frame once,
 * and GetCommandPayload returns that same array on every call. ProcessResponse turns a single ACK
 * byte into Success, and Finished passes the result, Timeout by default, to the optional callback.
 */
using System;
using System.IO.Ports;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.PortalControlBoard
{
    class SendCommand : IHardwareCommandProvider
    {
        public SendCommand(byte[] data, int timeoutMillisecs = 2000, Action<CommandResults> callback = null)
        {
            ResultsCallback = callback;
            mData = ConstructCommandData(data);
            TimeoutMillisecs = timeoutMillisecs;
        }

        public static byte[] ConstructCommandData(byte[] data)
        {
            // The frame adds 12 bytes around the data: SOH, two addresses, STX and four spaces in
            // front, then ETX, two check characters and EOT. Three data bytes therefore give a
            // 15-byte frame.
            byte[] retVal = new byte[data.Length + 4 + 4 + 4];

            int i = 0;

            retVal[i++] = HardwareInterface.SOH;
            retVal[i++] = HardwareInterface.T_ADDR;
            retVal[i++] = HardwareInterface.C_ADDR;
            retVal[i++] = HardwareInterface.STX;
            retVal[i++] = HardwareInterface.ASCII_SPACE;
            retVal[i++] = HardwareInterface.ASCII_SPACE;
            retVal[i++] = HardwareInterface.ASCII_SPACE;
            retVal[i++] = HardwareInterface.ASCII_SPACE;

            Array.Copy(data, 0, retVal, i, data.Length);
            i += data.Length;

            retVal[i++] = HardwareInterface.ETX;

            byte crc = 0;
            // The XOR covers every byte before the two check characters and EOT, so ETX is
            // included; in a 15-byte frame that is indices 0 to 11.
            for (int j = 0; j < retVal.Length - 3; ++j)
            {
                crc ^= retVal[j];
            }

            // Bits 4 to 6 go first and bits 0 to 3 second, each ORed with 0x30. Bit 7 is dropped,
            // which matches the seven-bit check the receiver rebuilds.
            retVal[i++] = (byte)(((crc & 0x70) >> 4) | 0x30);
            retVal[i++] = (byte)((crc & 0x0F) | 0x30);
            retVal[i++] = HardwareInterface.EOT;

            // Parity mapping runs after the check is computed, so the check is taken over the
            // unmapped bytes.
            for (int j = 0; j < retVal.Length; ++j)
            {
                retVal[j] = HardwareInterface.ODD_PARITY_LOOKUP_TABLE[retVal[j] & 0x7f];
            }

            return retVal;
        }

        // The response meaning depends on based on the command sent.
        public HardwareResponseCodes Response { get; private set; }
        public Action<CommandResults> ResultsCallback { get; set; }
        public string DeviceID { get; set; }
        public int TimeoutMillisecs { get; protected set; }

        public void Finished()
        {
            ResultsCallback?.Invoke(mResult);
        }

        public byte[] GetCommandPayload() { return mData; }

        public HardwareCommands GetHardwareCommand()
        {
            return HardwareCommands.HARDWARE_COMMAND_CBI_SEND_COMMAND;
        }

        public bool ProcessResponse(byte[] responsePayload)
        {
            // Only a one-byte ACK counts as success; a NAK, any other byte or a longer payload
            // returns false.
            if (responsePayload.Length == 1)
            {
                switch (responsePayload[0])
                {
                    case HardwareInterface.ACK:
                        mResult = CommandResults.Success;
                        return true;
                    case HardwareInterface.NAK:
                        return false;
                    default:
                        return false;

                }
            }
            return false;
        }

        private CommandResults mResult = CommandResults.Timeout;
        private readonly byte[] mData;
    }
}

/*
 * One short request step in a portal exchange, either a send request that precedes a frame or a
 * poll request that asks the board to report. The payload is five bytes mapped through the parity
 * table. The result stays Timeout until ProcessResponse accepts a reply, and Finished passes
 * whatever result was reached to the optional callback.
 */
using ToolControlSystem.Enums;
using System;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.PortalControlBoard
{
    class RequestCommand : IHardwareCommandProvider
    {
        private readonly bool mIsSendRequest;
        private CommandResults mResult = CommandResults.Timeout;

        public RequestCommand(bool isSendRequest, int timeoutMillisecs = 2000, Action<CommandResults> callback = null)
        {
            mIsSendRequest = isSendRequest;
            TimeoutMillisecs = timeoutMillisecs;
            ResultsCallback = callback;
        }

        public HardwareResponseCodes Response { get; private set; }
        public Action<CommandResults> ResultsCallback { get; set; }
        public string DeviceID { get; set; }
        public int TimeoutMillisecs { get; protected set; }

        public void Finished()
        {
            ResultsCallback?.Invoke(mResult);
        }

        public byte[] GetCommandPayload()
        {
            byte[] retVal = new byte[]
            {
                HardwareInterface.ENQ,                               
                HardwareInterface.T_ADDR,                       // T_ADDRESS
                HardwareInterface.C_ADDR,                       // C_ADDRESS
                (byte)(mIsSendRequest ? 'S' : 'P'),
                HardwareInterface.EOT,
            };

            for (int j = 0; j < retVal.Length; ++j)
            {
                retVal[j] = HardwareInterface.ODD_PARITY_LOOKUP_TABLE[retVal[j] & 0x7f];
            }
            return retVal;
        }

        public HardwareCommands GetHardwareCommand()
        {
            return mIsSendRequest ? HardwareCommands.HARDWARE_COMMAND_CBI_SEND_REQUEST : HardwareCommands.HARDWARE_COMMAND_CBI_POLL_REQUEST;
        }

        public bool ProcessResponse(byte[] responsePayload)
        {
            if (mIsSendRequest)
            {
                // A send request succeeds only on a single ACK byte, which is how
                // BroadcastIfValidPacket delivers five-byte replies. A NAK or anything else
                // returns false and leaves the result at Timeout.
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
            // A poll request accepts any payload as success, including an empty one.
            mResult = CommandResults.Success;
            return true;
        }
    }
}

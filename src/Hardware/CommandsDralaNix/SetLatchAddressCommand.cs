/*
 * Sends ADD SET n to give a latch address n. It completes with success on the second reply
 * starting with "OK", or with an error on the first reply starting with 'e', which is also logged.
 */
using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class SetLatchAddressCommand : AbstractDralaNixCommandProvider
    {
        private int mOkCount;
        public int Address { get; }

        public SetLatchAddressCommand(int address, Action<CommandResults> callback)
            : base(callback, true, true, 11000)
        {
            ValidateLatchAddress(address, false);
            Address = address;

            Payload = $"ADD SET {address}";
        }

        protected override bool ProcessResponseInternal(string response)
        {
            if (response.StartsWith("OK"))
            {
                if (mOkCount == 0)
                {
                    mOkCount++;
                    // After the first OK the timeout drops from 11000 to 500, so the second OK
                    // must follow quickly.
                    TimeoutMillisecs = 500;
                    return false;
                }

                mOkCount++;
                mResult = CommandResults.Success;
                return true;
            }
            if (response.StartsWith("e"))
            {
                mResult = CommandResults.Error;
                Common.Log.Write(Common.Log.Type.Error, Payload + " " + DeviceID + ": " + response);
                return true;
            }

            // Any other line is ignored, and the command keeps waiting.
            return false;
        }
    }
}

/*
 * Builds a LOF command that releases the lock of one latch, or of all latches when releaseAll is
 * set, after the address check. Reply handling and the result are left entirely to the base class.
 */
using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class ReleaseLatchLockCommand : AbstractDralaNixCommandProvider
    {
        public  bool AllAddresses { get; }

        public  int Address { get; }

        public ReleaseLatchLockCommand(int address, Action<CommandResults> callback, bool releaseAll = false)
            : base(callback, true, true, 2000)
        {
            ValidateLatchAddress(address, releaseAll); 

            AllAddresses = releaseAll;
            Address = address;
            Payload = "LOF " + (releaseAll ? "ALL" : address.ToString());
        }
    }
}

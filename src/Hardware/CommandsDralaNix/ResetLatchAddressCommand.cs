/*
 * Builds an ADD RST command for one latch or for all latches. Without a list of existing
 * addresses, the base class judges the reply. With a list, a first success is followed by waiting
 * for one confirming line. mResult then stays the Success set by that first reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class ResetLatchAddressCommand : AbstractDralaNixCommandProvider
    {
        private readonly List<int> mExistingAddresses;
        private bool mConfirmAddressesToFinish;
        private bool mInitialSuccessReceived;
        public  int Address { get; }

        public  bool IsAllAddresses { get; }

        public ResetLatchAddressCommand(int addressToReset, Action<CommandResults> callback, bool resetAll = false, List<int> existingAddresses = null)
            : base(callback, true, true, 2000)
        {
            ValidateLatchAddress(addressToReset, resetAll);

            Address = addressToReset;
            IsAllAddresses = resetAll;
            mExistingAddresses = existingAddresses;
            mConfirmAddressesToFinish = mExistingAddresses != null;
            mInitialSuccessReceived = false;
            Payload = "ADD RST " + (resetAll ? "ALL" : addressToReset.ToString());
        }

        protected override bool ProcessResponseInternal(string response)
        {
            if (mConfirmAddressesToFinish)
            {
                if (mInitialSuccessReceived)
                {
                    // When 127 was not among the existing addresses, only "<Latch 127 Added>" ends
                    // the command.
                    if (!mExistingAddresses.Contains(127))
                    {
                        return response == "<Latch 127 Added>";
                    }

                    // Otherwise a removal notice is awaited. For ALL it names the highest existing
                    // address other than 127, so [3,7,127] waits for "<Latch 7 Removed>". For a
                    // single reset it names that address.
                    var numToCompare = IsAllAddresses
                        ? mExistingAddresses.Where(a => a != 127).Max()
                        : Address;

                    return response == $"<Latch {numToCompare} Removed>";
                }
                    
                if (base.ProcessResponseInternal(response))
                {
                    if (mResult == CommandResults.Success)
                    {
                        mInitialSuccessReceived = true;

                        if (mExistingAddresses.Count == 1 &&
                            mExistingAddresses.Contains(127))
                        {
                            // if we've removed latch and it was the last one, we get no further responses
                            return true;
                        }
                        return false;
                    }
                    // A completed reply that is not a success ends the command at once with the
                    // base's result.
                    return true;
                }

                return false;
            }
            return base.ProcessResponseInternal(response);
        }
    }
}

/*
 * Builds a LON command that opens one latch, or all latches, for a number of seconds, and judges
 * replies itself. For one latch, "LON n DO" succeeds, "LON n DC" is an error, and a line starting
 * with 'e' is fatal. For all latches, each three-part "LON n ..." reply removes n from the
 * expected list, and success comes once the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class OpenLatchCommand : AbstractDralaNixCommandProvider
    {
        private readonly List<int> mAddressesNotResponded;

        public int Address { get; }

        public int TimeoutSeconds { get; }

        public bool AllAddresses { get; }

        public OpenLatchCommand(int address, Action<CommandResults> callback, int timeoutSeconds = 4)
            :this(address, callback, false, timeoutSeconds)
        {
            mAddressesNotResponded = new List<int>
            {
                address
            };
        }

        /// <summary>
        /// Passes -1 as the address with openAll set, and the payload then says ALL.
        /// </summary>
        public OpenLatchCommand(List<int> expectedAddresses, Action<CommandResults> callback, int timeoutSeconds = 4) 
            : this(-1, callback, true, timeoutSeconds)
        {
            // ToList copies the caller's list, so removals during replies leave the caller's list
            // unchanged.
            mAddressesNotResponded = expectedAddresses.ToList();
        }

        private OpenLatchCommand(int address, Action<CommandResults> callback, bool openAll, int timeoutSeconds)
            : base(callback, true, true, (timeoutSeconds + 1) * 1000)
        {
            ValidateLatchAddress(address, openAll);
            // The range 1 to 999 matches the tt field of the payload.
            if (timeoutSeconds > 999 || timeoutSeconds < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(timeoutSeconds));
            }

            Address = address;
            AllAddresses = openAll;
            TimeoutSeconds = timeoutSeconds;

            // Example: LON nn tt
            //  nn = Address of the device, 1 - 127
            //  tt = Number of seconds in timeout, 1 - 999
            Payload = $"LON {(openAll ? "ALL" : address.ToString())} {timeoutSeconds}";
        }

        protected override bool ProcessResponseInternal(string response)
        {
            if (!AllAddresses)
            {
                if (response == $"LON {Address} DO")
                {
                    mResult = CommandResults.Success;
                    return true;
                }

                if (response == $"LON {Address} DC")
                {
                    mResult = CommandResults.Error;
                    return true;
                }

                if (response.StartsWith("e"))
                {
                    mResult = CommandResults.FatalError;
                    return true;
                }
            }
            else
            {
                var pieces = response.Split(' ');
                if (pieces.Length == 3)
                {
                    if (pieces[0] == "LON" && int.TryParse(pieces[1], out int latchNumber))
                    {
                        // Any third part, DO or DC alike, counts as a response; an unexpected or
                        // repeated number removes nothing.
                        mAddressesNotResponded.Remove(latchNumber);
                        if (mAddressesNotResponded.Count == 0)
                        {
                            mResult = CommandResults.Success;
                            return true;
                        }
                    }
                    else
                    {
                        Common.Log.Write(Common.Log.Type.Error, "Cannot parse latch number from response: " + response);
                    }
                }
            }

            // Any other line leaves the command waiting for further replies.
            return false;
        }

    }
}

/*
 * Sends ADD SEQ n and hands every reply line to the status callback first. By default the
 * callback's answer is ignored and the base class decides completion. With
 * useInProcessCallbackForTermination set, a true from the callback ends the command with success,
 * and false keeps it waiting.
 */
using System;
using ToolControlDevice.Hardware.Commands;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class SetLatchAddressSequentialCommand : AbstractDralaNixCommandProvider
    {
        private readonly Func<string, bool> mInProcessStatusCallback;
        private readonly bool mExternalProcessing;
        public int StartingAddress { get; }

        public SetLatchAddressSequentialCommand(int startingAddress, Func<string, bool> inProcessStatusCallback, Action<CommandResults> callback, bool useInProcessCallbackForTermination = false)
            :base(callback, true, true, 12000)
        {
            ValidateLatchAddress(startingAddress, false);
            mExternalProcessing = useInProcessCallbackForTermination;
            mInProcessStatusCallback = inProcessStatusCallback;
            StartingAddress = startingAddress;
            Payload = $"ADD SEQ {startingAddress}";
        }

        protected override bool ProcessResponseInternal(string response)
        {
            // A null callback counts as false, so in external mode no reply line can then end the
            // command.
            var processingComplete = mInProcessStatusCallback?.Invoke(response) ?? false;
            if (processingComplete && mExternalProcessing)
            {
                mResult = CommandResults.Success;
            }
            if (!mExternalProcessing)
            {
                return base.ProcessResponseInternal(response);
            }
            return processingComplete;
        }
    }
}

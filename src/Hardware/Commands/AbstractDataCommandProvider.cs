using System;
using Common;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Base of commands whose reply carries data (<c>[cmd, status, data…]</c>). The data callback
    /// gets the result, the decoded data (default when the command failed) and the results
    /// callback a command queue may have set, which it is expected to call when done with the data;
    /// without a data callback the results callback is called directly, as for
    /// <see cref="AbstractCommandProvider"/>.
    /// </summary>
    public abstract class AbstractDataCommandProvider<TData> : IHardwareCommandProvider
    {
        private readonly HardwareCommands mCommand;
        private Action<CommandResults, TData, Action<CommandResults>> mDataCallback;

        protected byte[] mPayload = new byte[0];

        /// <summary>Starts as Timeout, so Finished without a reply reports Timeout.</summary>
        protected CommandResults mResult = CommandResults.Timeout;

        protected TData mData;

        public Action<CommandResults> ResultsCallback { get; set; }
        public HardwareResponseCodes Response { get; private set; }
        public string DeviceID { get; set; }
        public int TimeoutMillisecs { get; set; }

        protected AbstractDataCommandProvider(HardwareCommands command, Action<CommandResults, TData, Action<CommandResults>> dataCallback,
            int timeoutMillisecs = 2000)
        {
            mCommand = command;
            mDataCallback = dataCallback;
            TimeoutMillisecs = timeoutMillisecs;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Decodes the data part of a successful reply, starting at <paramref name="offset"/>.</summary>
        protected abstract TData ParseData(byte[] responsePayload, int offset);

        //---------------------------------------------------------------------------------------------
        public HardwareCommands GetHardwareCommand()
        {
            return mCommand;
        }

        //---------------------------------------------------------------------------------------------
        public byte[] GetCommandPayload()
        {
            return mPayload;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// One reply completes the command. A reply shorter than two bytes, a failure status or
        /// data that cannot be decoded gives Error.
        /// </summary>
        public bool ProcessResponse(byte[] responsePayload)
        {
            if (responsePayload == null || responsePayload.Length < 2)
            {
                mResult = CommandResults.Error;
                Log.Write(Log.Type.Error, $"{mCommand} {DeviceID}: insufficient length {responsePayload?.Length ?? 0}");
                return true;
            }

            Response = (HardwareResponseCodes)responsePayload[1];
            if (Response != HardwareResponseCodes.OK)
            {
                mResult = CommandResults.Error;
                Log.Write(Log.Type.Error, $"{mCommand} {DeviceID}: {Response}");
                return true;
            }

            try
            {
                mData = ParseData(responsePayload, 2);
                mResult = CommandResults.Success;
            }
            catch (Exception e)
            {
                mResult = CommandResults.Error;
                Log.Write(Log.Type.Error, $"{mCommand} {DeviceID}: reply data not readable ({responsePayload.Length} bytes): {e.Message}");
            }

            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Completes the command with data already decoded, as a simulated board answers.</summary>
        public bool ProcessResponse(TData data, bool isSuccess)
        {
            mData = data;
            Response = isSuccess ? HardwareResponseCodes.OK : HardwareResponseCodes.UnsolicitedResponse;
            mResult = isSuccess ? CommandResults.Success : CommandResults.Error;
            return true;
        }

        //---------------------------------------------------------------------------------------------
        public void Finished()
        {
            var dataCallback = mDataCallback;
            mDataCallback = null;
            if (dataCallback != null)
            {
                dataCallback.Invoke(mResult, mResult == CommandResults.Success ? mData : default(TData), ResultsCallback);
            }
            else
            {
                ResultsCallback?.Invoke(mResult);
            }

            ResultsCallback = null;
        }
    }
}

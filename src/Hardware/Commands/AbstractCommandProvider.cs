/*
 * Base for single-request hardware commands. A subclass fills mPayload in its constructor, and the
 * executor reads the command and payload to send. Each reply goes to ProcessResponse, then the
 * executor calls Finished, which hands the stored result to ResultsCallback. The result starts as
 * Timeout, so a command that never gets a processed reply reports Timeout.
 */
using System;
using Common;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    public abstract class AbstractCommandProvider : IHardwareCommandProvider
    {
        /// <summary>
        /// Set by each subclass constructor; GetCommandPayload returns this same array.
        /// </summary>
        protected byte[] mPayload;
        protected readonly HardwareCommands mCommand;
        private readonly bool mLogSuccessResponse;

        public Action<CommandResults> ResultsCallback { get; set; }
        public HardwareResponseCodes Response { get; private set; }
        public string DeviceID { get; set; }
        public int TimeoutMillisecs { get; set; }

        /// <summary>False for commands that are not sent again after a timeout.</summary>
        public bool IsRetriable { get; }

        /// <summary>
        /// Stays Timeout unless ProcessResponse runs; Finished reports whatever value is stored
        /// here.
        /// </summary>
        protected CommandResults mResult = CommandResults.Timeout;

        protected AbstractCommandProvider(HardwareCommands command, Action<CommandResults> callback, bool logSuccessResponse = true,  int timeoutMillisecs = 2000, bool isRetriable = true)
        {
            ResultsCallback = callback;
            mCommand = command;
            mLogSuccessResponse = logSuccessResponse;
            TimeoutMillisecs = timeoutMillisecs;
            IsRetriable = isRetriable;
        }


        public HardwareCommands GetHardwareCommand()
        {
            return mCommand;
        }

        public byte[] GetCommandPayload()
        {
            return mPayload;
        }

        public void Finished()
        {
            ResultsCallback?.Invoke(mResult);
        }

        public bool ProcessResponse(byte[] responsePayload)
        {
            // Byte 1 holds the response code, so a shorter reply counts as an error, yet returning
            // true still ends the command.
            if (responsePayload.Length < 2)
            {
                mResult = CommandResults.Error;
                Log.Write(Log.Type.Error, $"{GetCommandDetailLogString()}: insufficient length {responsePayload.Length}");

                return true;
            }

            Response = (HardwareResponseCodes)responsePayload[1];

            if (Response == HardwareResponseCodes.OK)
            {
                mResult = CommandResults.Success;
                if(mLogSuccessResponse)
                    Log.Write($"{GetCommandDetailLogString()}: {Response}");
            }
            else
            {
                mResult = CommandResults.Error;
                Log.Write(Log.Type.Error, $"{GetCommandDetailLogString()}: {Response}");
            }

            // Always true, so the first reply ends the command whatever its code.
            return true;
        }

        protected virtual string GetCommandDetailLogString()
        {
            return $"{mCommand} {DeviceID}";
        }
    }
}

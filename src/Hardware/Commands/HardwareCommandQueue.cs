using System;
using System.Collections.Generic;
using Common;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Sends a list of commands to one device, one after the other: each command is sent when the
    /// previous one has finished (for a data command: when its data callback has called the results
    /// callback it was given). The first command that does not succeed stops the queue; the result
    /// names the condition, the queue's location and the device. A command's own results callback
    /// still runs before the queue moves on.
    /// </summary>
    public class HardwareCommandQueue
    {
        private readonly IHardwareCommandExecuter mExecuter;
        private readonly ConditionLocations mLocation;
        private Action<ConditionInfo> mCallback;
        private bool mStarted;

        /// <summary>Commands still to send, in order; more can be added until the queue starts.</summary>
        public Queue<IHardwareCommandProvider> Commands { get; }

        public int DeviceId => mExecuter?.DeviceId ?? 0;

        public HardwareCommandQueue(IHardwareCommandExecuter executer, ConditionLocations location, List<IHardwareCommandProvider> commands = null)
        {
            mExecuter = executer;
            mLocation = location;
            Commands = new Queue<IHardwareCommandProvider>(commands ?? new List<IHardwareCommandProvider>());
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Starts sending; the callback runs once, after the last command or at the first failure.
        /// A queue runs only once.
        /// </summary>
        public void Start(Action<ConditionInfo> callback)
        {
            if (mStarted)
            {
                throw new InvalidOperationException("Hardware command queue already started");
            }

            mStarted = true;
            mCallback = callback;
            SendNext();
        }

        //---------------------------------------------------------------------------------------------
        private void SendNext()
        {
            IHardwareCommandProvider provider;
            lock (Commands)
            {
                if (Commands.Count == 0)
                {
                    Finish(new ConditionInfo(ConditionCodes.Success, mLocation));
                    return;
                }

                provider = Commands.Dequeue();
            }

            if (mExecuter == null)
            {
                Finish(new ConditionInfo(ConditionCodes.DEVICE_NOT_AVAILABLE_ERROR, mLocation, $"no device for {provider.GetHardwareCommand()}"));
                return;
            }

            var ownCallback = provider.ResultsCallback;
            provider.ResultsCallback = result =>
            {
                try
                {
                    ownCallback?.Invoke(result);
                }
                catch (Exception e)
                {
                    Log.Write(Log.Type.Error, e);
                }

                OnCommandFinished(provider, result);
            };

            mExecuter.SendCommandToDevice(provider);
        }

        //---------------------------------------------------------------------------------------------
        private void OnCommandFinished(IHardwareCommandProvider provider, CommandResults result)
        {
            if (result == CommandResults.Success)
            {
                SendNext();
                return;
            }

            string details = $"Device {mExecuter.DeviceId}: {provider.GetHardwareCommand()} {result}";
            Log.Write(Log.Type.Error, $"Command queue {mLocation} stopped. {details}");
            Finish(new ConditionInfo(ToConditionCode(result), mLocation, details));
        }

        //---------------------------------------------------------------------------------------------
        private static ConditionCodes ToConditionCode(CommandResults result)
        {
            switch (result)
            {
                case CommandResults.Success:
                    return ConditionCodes.Success;
                case CommandResults.Timeout:
                    return ConditionCodes.CommTimeout;
                case CommandResults.FatalError:
                    return ConditionCodes.HardwareCommunicationError;
                default:
                    return ConditionCodes.CommandFailed;
            }
        }

        //---------------------------------------------------------------------------------------------
        private void Finish(ConditionInfo result)
        {
            var callback = mCallback;
            mCallback = null;
            callback?.Invoke(result);
        }
    }
}

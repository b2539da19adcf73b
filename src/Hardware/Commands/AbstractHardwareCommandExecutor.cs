/*
 * Serializes commands to one device: at most one provider is active, and later ones wait in a FIFO
 * queue. Each send goes through a CommunicationRetryer with the provider's timeout and retry flag.
 * Incoming messages are first offered to the registered message handlers; unclaimed ones are
 * logged or decoded here, and responseReceivedSuccess replies go to the active provider. When the
 * provider accepts a reply, or the retryer reports failure, the provider is cleared, its Finished
 * runs on a task, and the next queued provider is sent. The queue and the active provider are
 * guarded by mCommandQueueLock.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.Commands
{
    public abstract class AbstractHardwareCommandExecutor : IHardwareCommandExecuter
    {
        /// <summary>
        /// Providers waiting while another is active; they get their DeviceID only when dequeued
        /// and sent.
        /// </summary>
        private readonly Queue<IHardwareCommandProvider> mCommandQueue = new Queue<IHardwareCommandProvider>();
        private readonly object mCommandQueueLock = new object();
        private readonly string mDeviceName;
        protected IHardwareInterface mHardwareInterface;
        /// <summary>
        /// Set from the moment a provider is sent until CompleteCommandProvider clears it; while
        /// set, new providers are queued instead of sent.
        /// </summary>
        private IHardwareCommandProvider mActiveCommandProvider;
        /// <summary>
        /// Offered every incoming message in insertion order; the first handler returning true
        /// consumes it.
        /// </summary>
        protected List<IHardwareMessageHandler> mMessageHandlers = new List<IHardwareMessageHandler>();
        private CommunicationRetryer mRetryMonitor;

        public int DeviceId { get; }

        protected AbstractHardwareCommandExecutor(IHardwareInterface hwInterface, string deviceName, int commandRetryAttempts, int deviceId = 0, bool suppressQueuedLogs = false)
        {
            mDeviceName = deviceName;
            DeviceId = deviceId;

            mHardwareInterface = hwInterface;
            mHardwareInterface.ConnectionChangedEvent += OnHardwareInterfaceConnectionChangedEvent;
            mHardwareInterface.MessageReceived += OnHardwareInterfaceMessageReceivedEvent;

            mRetryMonitor = new CommunicationRetryer(commandRetryAttempts, suppressQueuedLogs, deviceName);
        }

        /// <summary>
        /// Event handlers are removed before the interface is disposed, and the queued and active
        /// providers are dropped here without their Finished being called.
        /// </summary>
        public void Dispose()
        {
            if (null != mHardwareInterface)
            {
                mHardwareInterface.ConnectionChangedEvent -= OnHardwareInterfaceConnectionChangedEvent;
                mHardwareInterface.MessageReceived -= OnHardwareInterfaceMessageReceivedEvent;
                mHardwareInterface.Dispose(); mHardwareInterface = null;
            }

            mCommandQueue.Clear();
            mActiveCommandProvider = null;
            if (null != mRetryMonitor)
            {
                mRetryMonitor.Dispose(); mRetryMonitor = null;
            }
        }


        #region IHardwareCommandExecuter

        public void SendCommandToDevice(IHardwareCommandProvider provider)
        {
            lock (mCommandQueueLock)
            {
                // First check if there is already a command active
                if (null != mActiveCommandProvider)
                {
                    Log.Write(Log.Type.Command, $"Got request send command to device {mDeviceName} while waiting for previous command response ... queue the command");
                    mCommandQueue.Enqueue(provider);
                    return;
                }

                // When this provider is active, handle the incoming response
                mActiveCommandProvider = provider;
                // The executor's device name becomes the provider's DeviceID, which
                // AbstractCommandProvider puts in its log lines.
                mActiveCommandProvider.DeviceID = mDeviceName;
            }
            // Sent outside the lock; a provider not derived from AbstractCommandProvider is
            // treated as retriable.
            SendCommandToDevice(provider.GetHardwareCommand(), provider.GetCommandPayload(), provider.TimeoutMillisecs, (provider as AbstractCommandProvider)?.IsRetriable ?? true);
        }

        #endregion

        #region Helpers

        private void SendCommandToDevice(HardwareCommands command, byte[] payload, int timeoutMillisecs, bool isRetriable)
        {
            // The send is wrapped in a lambda so the retryer can repeat it, with
            // OnRetryMonitorFailed as its failure callback.
            mRetryMonitor.SendCommandWithRetry(
                () =>
                {
                    mHardwareInterface.CommandSend(command, payload);
                },
                OnRetryMonitorFailed,
                timeoutMillisecs,
                command,
                isRetriable
            );
        }

        /// <summary>
        /// Completes the active provider without a processed reply, so an AbstractCommandProvider
        /// reports its default Timeout result.
        /// </summary>
        private void OnRetryMonitorFailed()
        {
            Common.Log.Write(Log.Type.Error, $"Retry monitor failed");

            CompleteCommandProvider();
        }

        private void CompleteCommandProvider()
        {
            IHardwareCommandProvider temp = mActiveCommandProvider;            

            lock (mCommandQueueLock)
            {
                mActiveCommandProvider = null;

                // Make sure the client can send another request in the callback, so put the notification in a task
                System.Threading.Tasks.Task.Run(()=>{ temp?.Finished(); });

                // Sending the next provider from inside the lock works because a C# lock is
                // reentrant on the same thread; one queued provider is sent per completion.
                if (mCommandQueue.Count > 0)
                    SendCommandToDevice(mCommandQueue.Dequeue());
            }
        }

        /// <summary>
        /// Appends the new handler to mMessageHandlers, so creation order decides which handler
        /// sees a message first.
        /// </summary>
        protected T_MSG_HDLR CreateMessageHandler<T_MSG_HDLR>(Func<T_MSG_HDLR> creator) where T_MSG_HDLR : IHardwareMessageHandler
        {
            T_MSG_HDLR handler = creator.Invoke();
            mMessageHandlers.Add(handler);
            return handler;
        }

        #endregion

        /// <summary>
        /// A true return from the provider stops retries and completes it. A false return leaves it
        /// active; if restartTimerOnIncomplete is set, the retryer timeout restarts with the
        /// provider's TimeoutMillisecs so further replies can arrive. The executor's own call uses
        /// the default false.
        /// </summary>
        protected void ProcessResponse(byte[] payload, bool restartTimerOnIncomplete = false)
        {
            if (null != mActiveCommandProvider)
            {
                // Process the response: FALSE means try again later with another response
                if (mActiveCommandProvider.ProcessResponse(payload) == true)
                {
                    mRetryMonitor.CommandWasSuccessful();      // Stop retries

                    CompleteCommandProvider();
                }
                else
                {
                    if (restartTimerOnIncomplete)
                    {
                        mRetryMonitor.RefreshTimeoutTimer(mActiveCommandProvider.TimeoutMillisecs);
                    }
                }
            }
            else // Got a response with no command waiting
            {
                Common.Log.Write(Log.Type.Command, "Unexpected response received: " + PayloadConvertToString(payload));
            }
        }

        protected virtual string PayloadConvertToString(byte[] payload)
        {
            return payload.ToHexString();
        }

        #region EventHandlers

        #region IHardwareInterface Events

        protected virtual void OnHardwareInterfaceMessageReceivedEvent(HardwareCommands command, byte[] payload)
        {
            // Any stops at the first handler returning true, so a claimed message never reaches
            // the switch below.
            if (mMessageHandlers.Any(h => h.HardwareMessageHandler(command, payload)))
                return;

            switch (command)
            {
                case HardwareCommands.LearnCurrentSpeed:
                    // Layout: byte 0 direction, byte 1 skipped, bytes 2-3 open speed, byte 4
                    // skipped, bytes 5-6 close speed, each low byte first. Example: bytes 2-3 of
                    // 0x10, 0x01 give 0x0110 = 272. Any other length is ignored without a log.
                    if (payload.Length != 7)
                        break;
                    else
                    {
                        // Skip first
                        int idx = 0;
                        idx++;  // skip direction

                        // Open speed
                        idx++;
                        int openSpeed = payload[idx++];
                        openSpeed |= payload[idx++] << 8;

                        // Close speed
                        idx++;
                        int closeSpeed = payload[idx++];
                        closeSpeed |= payload[idx++] << 8;

                        Common.Log.Write($"Peak drawer open speed {openSpeed} in/sec.  Peak drawer close speed {closeSpeed} in/sec.");
                    }
                    break;

                case HardwareCommands.utBadDrawerScan:
                    {
                        int idx = 0;
                        // Layout: byte 0 is the zero-based drawer, bytes 1-2 the master line and
                        // bytes 3-4 the caboose line, each low byte first.
                        int drawer = payload[idx++] + 1;    // Make 1-based from 0-based index
                        int masterLine = payload[idx++];
                        masterLine |= payload[idx++] << 8;
                        int cabooseLine = payload[idx++];
                        cabooseLine |= payload[idx++] << 8;
                        Common.Log.Write($"Bad drawer scan reported for drawer {drawer}.  Master line {masterLine}.  Caboose line {cabooseLine}");
                    }
                    break;

                case HardwareCommands.frontSensorPressed:
                    Common.Log.Write("debug - front button press");
                    break;

                case HardwareCommands.LearnCurrentRetractCurrent:
                case HardwareCommands.LearnCurrentExtendSteadyState:
                case HardwareCommands.LearnCurrentExtendBreakawayCurrent:
                case HardwareCommands.LearnCurrentBreakawayTime:
                    Common.Log.Write(Log.Type.Command, $"{mDeviceName} received unexpected BOOT message {command} {PayloadConvertToString(payload)}");
                    break;

                case HardwareCommands.ReportErrorState:
                    {
                        // Byte 0 is the error code; an empty payload is logged and dropped.
                        if (payload.Length == 0)
                        {
                            Common.Log.Write(Log.Type.Error, $"{mDeviceName} - ReportErrorState payload insufficient length");
                            break;
                        }

                        // Any handler can process the error state
                        var error = (ReportErrorStateErrors)payload[0];
                        // Returning here rather than breaking skips the built-in logging once a
                        // handler claims the error.
                        if (mMessageHandlers.Any(h => h.ReportErrorStateHandler(error)))
                            return;

                        switch (error)
                        {
                            case ReportErrorStateErrors.SMBusCommError:
                                // This error carries its sub-code in byte 1, cast to
                                // SMBusCommErrorCodes for the log.
                                if (payload.Length < 2)
                                {
                                    Common.Log.Write(Log.Type.Error, $"SMBusCommError ReportErrorState payload with no 2nd byte received");
                                    break;
                                }
                                else
                                {
                                    Common.Log.Write(Log.Type.Command, $"SMBusCommError reported for {(SMBusCommErrorCodes)payload[1]}");
                                }
                                break;

                            case ReportErrorStateErrors.FrontKeyPressed:
                            case ReportErrorStateErrors.UnknownHWTripEvent:
                            case ReportErrorStateErrors.COBRotFromNominalPosition:
                                Common.Log.Write($"Debug: received ReportErrorState value {error}");
                                break;

                            default:
                                Common.Log.Write(Log.Type.Command, $"{mDeviceName} - Unhandled ReportErrorState reported {PayloadConvertToString(payload)}");
                                break;
                        }
                    }
                        break;

                case HardwareCommands.responseReceivedSuccess:
                    // Only this message type reaches the active command; other types never
                    // complete it.
                    ProcessResponse(payload);
                    break;

                default:
                    Common.Log.Write(Log.Type.Error, $"{mDeviceName} received unexpected message {command} {PayloadConvertToString(payload)}");
                    break;
            }
        }

        protected virtual void OnHardwareInterfaceConnectionChangedEvent(object sender, bool isConnected)
        {
            Common.Log.Write($"{mDeviceName} Connection status is {isConnected}");
        }

        #endregion

        #endregion
    }
}

using System;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Boot
{
    /// <summary>Shared bootloader programming logic among devices using this hardware base.</summary>
    public abstract class Bootloader : IHardwareInitializer, IDisposable
    {
        /// <summary>Byte sent to confirm intent to execute on boot.</summary>
        public const byte BOOT_EXECUTE_CONFIRM_BYTE = 0xa3;

        /// <summary>If a program attempt fails, this defines the number of attempts remaining.</summary>
        private const int ALLOWED_PROGRAMMING_ATTEMPTS = 2;

        protected Action<ConditionInfo> mResultsCallback;

        /// <summary>Identity, used for logs.</summary>
        protected string mIdentifier;
        protected ushort mExpectedVersion;
        protected ushort mExpectedChecksum;
        /// <summary>Current program state.</summary>
        protected BootLoaderStates mCurrentState;
        protected int mRemainingProgramAttempts;
        /// <summary>
        /// Number of milliseconds to wait for hardware to respond to requests, 0 to skip hardware retry mechanism.
        /// </summary>
        protected readonly int mStandardTimeoutMillisecs;
        protected HardwareCommands mPreviousCommand;
        /// <summary>Hardware interface to communicate with the device.</summary>
        protected IHardwareInterface mHardwareInterface;
        protected CommunicationRetryer mRetryMonitor;
        protected enum BootLoaderStates
        {
            /// <summary>Not booting.</summary>
            Idle,
            /// <summary>Sent boot status request.</summary>
            InitialBootStatusQuery,
            /// <summary>Sent boot erase command.</summary>
            Erasing,
            /// <summary>Sent first boot program command, subsequent program lines will be sent if in this state.</summary>
            Programming,
            /// <summary>Sending final program response.</summary>
            ProgrammingFinalize,
            /// <summary>Sent second boot status request.</summary>
            FinalBootStatusQuery,
            /// <summary>Unused.</summary>
            ManualCommands,
        }

        /// <summary>Fires with user status messages during the boot process.</summary>
        public event Action<String> StatusUpdated;

        /// <summary>Default constructor.</summary>
        /// <param name="identity">Unique name for this bootloader class.</param>
        /// <param name="hwInterface">Hardware interface to use to communicate with the device.</param>
        /// <param name="version">Expected boot loader version.</param>
        /// <param name="checksum">Expected boot loader checksum.</param>
        /// <param name="standardTimeoutMillisecs">Number of milliseconds to wait for hardware to respond to requests,
        /// 0 to skip hardware retry mechanism.</param>
        /// <param name="commandRetryAttempts">Retry attempt count if timeout needed.</param>
        protected Bootloader(string identity, IHardwareInterface hwInterface, ushort version, ushort checksum,
            int standardTimeoutMillisecs, int commandRetryAttempts)
        {
            mIdentifier = identity;
            mHardwareInterface = hwInterface;
            // The handlers are attached for the object's whole lifetime, and are removed only in
            // Dispose.
            mHardwareInterface.MessageReceived += OnHardwareResponse;
            mHardwareInterface.ConnectionChangedEvent += OnHardwareInterfaceConnectionChanged;
            mRetryMonitor = new CommunicationRetryer(commandRetryAttempts, true, identity);
            mExpectedVersion = version;
            mExpectedChecksum = checksum;
            mCurrentState = BootLoaderStates.Idle;
            // Attempts are set once per object and are not reset by Start, so a later Start on the
            // same instance has fewer retries left.
            mRemainingProgramAttempts = ALLOWED_PROGRAMMING_ATTEMPTS;
            mStandardTimeoutMillisecs = standardTimeoutMillisecs;
        }
        /// <inheritdoc />
        public virtual void Dispose()
        {
            if (mHardwareInterface != null)
            {
                // Unhook event handler
                mHardwareInterface.MessageReceived -= OnHardwareResponse;
                mHardwareInterface.ConnectionChangedEvent -= OnHardwareInterfaceConnectionChanged;
                mHardwareInterface = null;
            }
            if (mRetryMonitor != null)
            {
                mRetryMonitor.Dispose();
                mRetryMonitor = null;
            }
        }
        /// <summary> Queries the device for a boot status.
        /// This object will receive a response and determine whether to continue with full programming upon next status
        /// request in line, or completion of boot startup.
        /// Throws if a boot operation is already in progress. </summary>
        /// <param name="callback">Result callback</param>
		public virtual void Start(Action<ConditionInfo> callback)
        {
            // Only Idle accepts a new start; every other state means a sequence is still waiting
            // on the device.
            if (mCurrentState == BootLoaderStates.Idle)
            {
                mResultsCallback = callback;
                mCurrentState = BootLoaderStates.InitialBootStatusQuery;
                // First step: check that device responds and get status report, initiate everything else from there
                SendBootStatusCommand();
            }
            else
            {
                throw new InvalidOperationException("Attempt to BootDevice when a boot operation is already active");
            }
        }
        /// <summary>Cancel active boot process, if any.</summary>
        public void CancelBootProcess()
        {
            // This also runs when nothing is active, so observers receive an Aborted result even
            // when idle.
            Finished(ConditionCodes.Aborted);
        }
        /// <summary>Log current status for diagnostics.</summary>
        protected virtual string LogCurrentState()
        {
            return $"Current State = {mCurrentState} remaining attempts {mRemainingProgramAttempts}";
        }
        /// <summary>Send user status message.</summary>
        /// <param name="message">Message to send.</param>
        protected void SendStatusMessage(string message)
        {
            StatusUpdated?.Invoke(message);
        }
        /// <summary>Send command to device seat, recording the command as the mPreviousCommand.</summary>
        /// <param name="command">Command ID.</param>
        /// <param name="payload">Command payload.</param>
        /// <param name="timeoutMillisecs">Response timeout in milliseconds, or 0 for no retry.</param>
        protected void SendCommandToDevice(HardwareCommands command, byte[] payload, int timeoutMillisecs)
        {
            // The command is recorded before sending so that the response handler can match the
            // reply to it, even when no retry is used.
            mPreviousCommand = command;
            // A timeout of zero or less sends once, with no retry and no failure on timeout.
            if (timeoutMillisecs <= 0)
            {
                mHardwareInterface.CommandSend(command, payload);
            }
            else
            {
                mRetryMonitor.SendCommandWithRetry(() => { mHardwareInterface.CommandSend(command, payload); }, OnRetryMonitorFailed,
                    timeoutMillisecs, command);
            }
        }
        #region Event handling
        private void OnRetryMonitorFailed()
        {
            Finished(ConditionCodes.NoResponse);
        }
        /// <summary>Called whenever the connection to the device changes; derived classes may end the
        /// programming attempt.</summary>
        protected virtual void OnHardwareInterfaceConnectionChanged(object sender, bool isConnected)
        {
        }
        /// <summary>End programming process.</summary>
        /// <param name="results">Final results code.</param>
        protected virtual void Finished(ConditionCodes results)
        {
            if (results != ConditionCodes.ProcessComplete)
            {
                // Only failures are logged with the state dump; a successful completion is
                // reported without it.
                Common.Log.Write($"{mIdentifier}: Result {results} {LogCurrentState()}");
            }
            // The state returns to Idle before observers are notified, so a callback may call
            // Start again.
            mCurrentState = BootLoaderStates.Idle;
            // Notify observers of result
            OnBootProcessFinished(results);
        }

        protected abstract void OnBootProcessFinished(ConditionCodes result);

        /// <summary>Compare against expected software version and checksum.</summary>
        protected virtual bool BootStatusIsValid(BootStatusResponse reportedBootStatus)
        {
            // The non-short-circuit & means all three comparisons are always evaluated; the result
            // is true only if all three match.
            return (reportedBootStatus.Version == mExpectedVersion)
                   & (reportedBootStatus.CalculatedChecksum == mExpectedChecksum)
                   & (reportedBootStatus.StoredChecksum == mExpectedChecksum);
        }
        /// <summary>Main message handler during active bootloader operation.</summary>
        /// <param name="reportedBootStatus">Message payload and state data.</param>
		protected virtual void ProcessBootStatus(BootStatusResponse reportedBootStatus)
        {
            // Status responses received while Idle, Erasing or Programming are logged but
            // otherwise ignored.
            Common.Log.Write(string.Format("{0}: {1} {2}", mIdentifier, mCurrentState, reportedBootStatus.LogInfo()));
            // First status messages, check if programming should start automatically or should end.
            if (mCurrentState == BootLoaderStates.InitialBootStatusQuery)
            {
                if (reportedBootStatus.BootModeStatus == BootStatusResponse.BootModeStatusValues.SOFTWARE_BOOT)
                {
                    // Device is in main application state, let state change result from bootloader's execute command
                    if (BootStatusIsValid(reportedBootStatus))
                    {
                        // Done, exit boot, this does not trigger programming, expecting the state change to be received after this is executed
                        mCurrentState = BootLoaderStates.FinalBootStatusQuery;
                        ChangeDeviceBootMode(reportedBootStatus);
                    }
                    else
                    {
                        // Version matching failed, boot loading required, start programming attempt
                        ProgramAttemptStart(reportedBootStatus);
                    }
                }
                else
                {
                    // Device is in bootloader state, request to leave bootloader
                    ChangeDeviceBootMode(reportedBootStatus);
                }
            }
            // Next boot status response with repeat of previous status, expecting FIRMWARE_RUNNING
            else if (mCurrentState == BootLoaderStates.FinalBootStatusQuery)
            {
                // Done, exit boot which is detected if the status is correct, this does not trigger programming
                if (BootStatusIsValid(reportedBootStatus))
                {
                    // Finished also sets Idle; this assignment changes nothing that follows.
                    mCurrentState = BootLoaderStates.Idle;
                    Finished(ConditionCodes.ProcessComplete);
                }
                else
                {
                    Common.Log.Write(Common.Log.Type.ERR, mIdentifier + ": Invalid boot status");
                    // After an attempt, a mismatch in the final status ends with FileInvalid
                    // rather than starting another attempt.
                    Finished(ConditionCodes.FileInvalid);
                }
            }
        }
        /// <summary>Service class response action to request to leave boot mode. Can switch to another mode to continue
        /// the boot sequence, for example transition to receiving a flash image instead of immediately under the
        /// application.</summary>
        protected abstract void ChangeDeviceBootMode(BootStatusResponse reportedBootStatus);
        /// <summary>Actions one attempt at programming the device, or fail if the attempt count is exhausted.</summary>
        protected abstract void ProgramAttemptStart(BootStatusResponse reportedBootStatus);
        protected abstract void OnHardwareResponse(HardwareCommands command, byte[] payload);
        #endregion
        #region Hardware message interface
        /// <summary>Send Boot Execute command to device.</summary>
        protected void SendBootExecuteCommand()
        {
            // Execute uses no timeout, because the device leaves the bootloader and a direct reply
            // is not expected.
            SendCommandToDevice(HardwareCommands.BootloaderExecute, new[] {BOOT_EXECUTE_CONFIRM_BYTE}, 0);
        }
        /// <summary>Send Boot Status command to device.</summary>
        protected void SendBootStatusCommand()
        {
            // Status is the first step of every sequence and is retried with the standard timeout,
            // so an unresponsive device ends with NoResponse.
            SendCommandToDevice(HardwareCommands.BootloaderStatus, new byte[0], mStandardTimeoutMillisecs);
        }
        #endregion
    }
}

/*
 * Runs the lock board boot and firmware check through the inherited flash-program state machine,
 * and adds connection handling around it. Start moves the state from Idle to the initial boot
 * status query. It sends the status command at once if the link is up; otherwise it arms a
 * status-reporting timer. A connect event during either status query stops the timer, reloads the
 * attempt budget and sends the status command. A disconnect asks the interface to reconnect. Each
 * timer expiry uses up one attempt, and running out ends the boot with a connect or boot failure
 * code, depending on the state.
 */
namespace ToolControlDevice.Hardware.LockBoard
{
    using Common;
    using ToolControlDevice.Hardware.Boot;
    using ToolControlHardware.Communication.Commands;
    using ToolControlOperations.FileTransfer;
    using ToolControlSystem;
    using ToolControlSystem.Enums;
    using ToolControlSystem.Wcf;


    public class LockBoardBootloader : BootLoaderFlashProgram
    {
        private const bool BYPASS_BOOTLOADER_FOR_ATTACHED_EMULATOR = false;

        /// <summary>
        /// Passed to the base as the retry count. The same millisecond timeout is passed for both
        /// timeout arguments.
        /// </summary>
        private const int COMMAND_RETRY_ATTEMPTS = 1;
        // this has appeared to need much longer time when this was low at 2000.
        // problem since then has indicated we got stuck in boot mode not actual app mode
        // and all this time between retry was not timed out yet, i suspect/assume this is the entire timeout period
        // for connect attempt not individual commands;
        private const int COMMAND_RETRY_TIMEOUT_MILLISECONDS = 8000;
        private const int CONNECTION_TIMEOUT_SECONDS = 8;
        /// <summary>
        /// Each timer expiry uses one attempt, so 6 attempts of 8 seconds give the board about 48
        /// seconds to connect. A successful connection reloads the budget to 6.
        /// </summary>
        private const int CONNECTION_ATTEMPTS_RELOAD_VALUE = 6;

        private TimerWithStatusUpdate mTimeoutTimer;
        private int mRemainingConnectionTimeouts = CONNECTION_ATTEMPTS_RELOAD_VALUE;

        /// <summary>
        /// Hides the base member with a view of mHardwareInterface cast to this namespace's
        /// HardwareInterface. StartConnecting calls therefore get that class's delayed connect.
        /// </summary>
        private new HardwareInterface HardwareInterface => ((HardwareInterface)mHardwareInterface);


        public LockBoardBootloader(HardwareInterface hardwareInterface, FirmwareVersions firmwareVersions) : base("LockBoardBootloader",
            hardwareInterface,
            firmwareVersions.LockBoardVersion,
            firmwareVersions.LockBoardChecksum, 
            new FileTypesLocator(new WcfFileTransferRequest() { Type = FileTypes.FileType_LockBoardApplication }).FullPath,
            COMMAND_RETRY_TIMEOUT_MILLISECONDS,
            COMMAND_RETRY_TIMEOUT_MILLISECONDS,
            COMMAND_RETRY_ATTEMPTS)
        {
            this.mTimeoutTimer = new TimerWithStatusUpdate();
        }

        protected override void OnHardwareInterfaceConnectionChanged(object sender, bool isConnected)
        {
            if (isConnected)
            {
                this.mRemainingConnectionTimeouts = CONNECTION_ATTEMPTS_RELOAD_VALUE;
                // Only these two states are waiting on the status command. The timer is stopped
                // first so it cannot expire and use up an attempt after the link is already up.
                if (this.mCurrentState == BootLoaderStates.InitialBootStatusQuery ||
                    this.mCurrentState == BootLoaderStates.FinalBootStatusQuery)
                {
                    this.mTimeoutTimer.StopTimer();
                    this.SendBootStatusCommand();
                }
            }
            else
            {
                // Each disconnect asks for a new connection. The interface waits four seconds
                // before connecting, which spaces out the attempts.
                this.HardwareInterface.StartConnecting();
            }
        }

        public override void Dispose()
        {
            // The base is disposed first, then the timer is stopped and released. Setting the
            // timer to null makes a second Dispose skip it.
            base.Dispose();

            if (this.mTimeoutTimer != null)
            {
                this.mTimeoutTimer.StopTimer();
                this.mTimeoutTimer.Dispose();
                this.mTimeoutTimer = null;
            }
        }

        /// <summary>
        /// Only one boot can run at a time. A second Start before the state returns to Idle
        /// throws.
        /// </summary>
        public override void Start(System.Action<ConditionInfo> callback)
        {
            if (this.mCurrentState == BootLoaderStates.Idle)
            {
                this.mResultsCallback = callback;
                this.mCurrentState = BootLoaderStates.InitialBootStatusQuery;

                if (this.HardwareInterface.Connected)
                {
                    this.SendBootStatusCommand();
                }
                else
                {
                    // The status command is not sent here. The connection event sends it, and the
                    // timer only bounds how long that may take.
                    this.mTimeoutTimer.StartTimer(CONNECTION_TIMEOUT_SECONDS, ToolControlSystem.LocalizedText.GUIStrings.Connecting, this.SendStatusMessage, this.OnConnectionTimeout);
                }
            }
            else
            {
                throw new System.InvalidOperationException("Attempt to BootDevice when a boot operation is already active");
            }
        }

        private void OnConnectionTimeout()
        {
            // With the reload value of 6, the first five expiries re-arm the timer. The sixth
            // brings the count to 0 and finishes the boot.
            this.mRemainingConnectionTimeouts--;

            if (this.mRemainingConnectionTimeouts > 0)
            {
                this.mTimeoutTimer.StartTimer(CONNECTION_TIMEOUT_SECONDS, this.GetConnectionAttemptMessage(), this.SendStatusMessage, this.OnConnectionTimeout);
            }
            else
            {
                this.SendStatusMessage(ToolControlSystem.LocalizedText.GUIStrings.Connecting + " - " + ToolControlSystem.LocalizedText.GUIStrings.Timeout);

                // A timeout in the initial query means the board was never reached. In any other
                // state it is reported as a boot failure.
                if (this.mCurrentState == BootLoaderStates.InitialBootStatusQuery)
                {
                    this.Finished(ConditionCodes.ToolInit_FailedConnectToolReturn);
                }
                else
                {
                    this.Finished(ConditionCodes.ToolInit_FailedBootToolReturn);
                }
            }
        }

        protected override void ChangeDeviceBootMode(BootStatusResponse bootStatusResponse)
        {
            Common.Log.Write($"{mIdentifier}: Booting device");
            this.SendBootExecuteCommand();
            // Arms the same countdown after the execute command, so a connection event in a
            // status-query state must stop it before the attempts run out.
            this.mTimeoutTimer.StartTimer(CONNECTION_TIMEOUT_SECONDS, this.GetConnectionAttemptMessage(), this.SendStatusMessage, this.OnConnectionTimeout);
        }

        private string GetConnectionAttemptMessage()
        {
            string result;
            if (this.mCurrentState == BootLoaderStates.InitialBootStatusQuery)
            {
               // The displayed counter is half the remaining attempts, using integer division: 6
               // shows 3, 5 shows 2, and 1 shows 0.
               result =  $"{ToolControlSystem.LocalizedText.GUIStrings.ResettingDevice} - {ToolControlSystem.LocalizedText.GUIStrings.WaitingForBoot} [{this.mRemainingConnectionTimeouts / 2}]";
            }
            else
            {
               result  = $"{ToolControlSystem.LocalizedText.GUIStrings.ProgramValidated} - {ToolControlSystem.LocalizedText.GUIStrings.WaitingForBoot} [{this.mRemainingConnectionTimeouts / 2}]";
            }

            return result;
        }

        protected override void OnBootProcessFinished(ConditionCodes result)
        {
            this.mRetryMonitor.CommandWasSuccessful();
            // Stopping the timer here keeps OnConnectionTimeout from finishing a second time after
            // the result is reported. The result is reported with location Driver.
            this.mTimeoutTimer.StopTimer();
            this.mResultsCallback?.Invoke(new ConditionInfo(result, ConditionLocations.Driver, null));
        }

        protected override void ProcessBootStatus(BootStatusResponse reportedBootStatus)
        {
            
            base.ProcessBootStatus(reportedBootStatus);
        }
    }
}

/*
 * Runs the camera board's firmware boot sequence on top of the shared flash-programming base
 * class, adding waits for the link to come up and timeouts on those waits. Start moves from Idle
 * to the initial boot-status query. If the hardware interface is already connected it sends the
 * query at once; otherwise it sends the query when the link comes up, under a countdown. When the
 * base decides the device must change boot mode, ChangeDeviceBootMode sends the execute command
 * and re-arms the same timer for the reconnect. A reconnect in the final query state ends the run
 * with no error, and any timer expiry ends it with an offline condition. The callback given to
 * Start receives the outcome through OnBootProcessFinished.
 */
using System;
using Common;
using System.Threading;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlOperations.FileTransfer;
using ToolControlHardware.Communication.Commands;
using ToolControlDevice.Hardware.Boot;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.CameraBoard
{
    public class CameraBootloader : BootLoaderFlashProgram
    {
        /// <summary>
        /// Handed to the base as the number of retries for each bootloader command.
        /// </summary>
        private const int COMMAND_RETRY_ATTEMPTS = 1;

        private const int INITIAL_CONNECTION_TIMEOUT_SECONDS = 10;
        private const int REBOOT_CONNECTION_TIMEOUT_SECONDS = 10;
        /// <summary>
        /// The master-slot camera gets 30 seconds to reconnect after the execute command; every
        /// other slot gets 10.
        /// </summary>
        private const int REBOOT_MASTER_SLOT_CONNECTION_TIMEOUT_SECONDS = 30;
        /// <summary>
        /// The command and erase timeouts are handed to the base; erase gets the longer 12-second
        /// budget.
        /// </summary>
        private const int COMMAND_RETRY_TIMEOUT_MILLISECONDS = 3000; 
        private const int ERASE_RETRY_TIMEOUT_MILLISECONDS = 12000;

        /// <summary>
        /// One timer covers both the first connection wait and the post-boot reconnect wait. It is
        /// stopped when the connection arrives and when the process finishes.
        /// </summary>
        private TimerWithStatusUpdate mTimeoutTimer;

        /// <summary>
        /// Casts the base's stored interface to the camera-board type so that CameraSlot, Connected
        /// and StartConnecting can be reached.
        /// </summary>
        private HardwareInterface HardwareInterface { get { return (HardwareInterface)mHardwareInterface; } }

        /// <summary>
        /// The slot name becomes the log identifier, and the expected version and checksum come
        /// from the camera entries of the firmware versions. The firmware file path is resolved by
        /// the locator for the camera-firmware file type.
        /// </summary>
        public CameraBootloader(HardwareInterface hardwareInterface, FirmwareVersions firmwareVersions)
            : base(hardwareInterface.CameraSlot.ToString(), hardwareInterface, firmwareVersions.CameraVersion, firmwareVersions.CameraChecksum,
                   (new FileTypesLocator(new ToolControlSystem.Wcf.WcfFileTransferRequest() { Type = FileTypes.CameraFirmware })).FullPath,
                   COMMAND_RETRY_TIMEOUT_MILLISECONDS, ERASE_RETRY_TIMEOUT_MILLISECONDS, COMMAND_RETRY_ATTEMPTS)
        {
            mTimeoutTimer = new TimerWithStatusUpdate();
        }

        /// <summary>
        /// Connect events matter only in the two query states. In the initial state the link was
        /// being awaited so the first boot-status query could go out. In the final state the device
        /// has come back after the execute command, which counts as success. A disconnect in any
        /// state starts reconnecting.
        /// </summary>
        protected override void OnHardwareInterfaceConnectionChanged(object sender, bool isConnected)
        {
            if (isConnected)
            {
                if (mCurrentState == BootLoaderStates.InitialBootStatusQuery ||
                    mCurrentState == BootLoaderStates.FinalBootStatusQuery)
                {
                    // The timer is stopped first so OnConnectionTimeout cannot fire after the
                    // connection has already arrived.
                    mTimeoutTimer.StopTimer();

                    if (mCurrentState == BootLoaderStates.InitialBootStatusQuery)
                    {
                        SendBootStatusCommand();
                    }

                    if (mCurrentState == BootLoaderStates.FinalBootStatusQuery)
                    {
                        Finished(ConditionCodes.NoError);
                    }    
                }
            }
            else
            {
                HardwareInterface.StartConnecting();
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            if (mTimeoutTimer != null)
            {
                mTimeoutTimer.StopTimer();
                mTimeoutTimer.Dispose();
                mTimeoutTimer = null;
            }
        }

        public override void Start(Action<ConditionInfo> callback)
        {
            // A second Start while a run is active throws instead of replacing the callback and
            // state.
            if (mCurrentState == BootLoaderStates.Idle)
            {
                mResultsCallback = callback;

                // The state must be set before connecting, because the connection handler decides
                // what to do from it.
                mCurrentState = BootLoaderStates.InitialBootStatusQuery;

                if (HardwareInterface.Connected)
                {
                    SendBootStatusCommand();
                }
                else
                {
                    // The timer is started before StartConnecting, so a connect event that arrives
                    // at once finds a running timer to stop.
                    mTimeoutTimer.StartTimer(INITIAL_CONNECTION_TIMEOUT_SECONDS, LocalizedText.GUIStrings.Connecting, SendStatusMessage, OnConnectionTimeout);
                    HardwareInterface.StartConnecting();
                }
            }
            else
            {
                throw new System.InvalidOperationException("Attempt to BootDevice when a boot operation is already active");
            }
        }

        /// <summary>
        /// The current state picks the code: a timeout during the initial query gives
        /// DeviceOfflineNormalStart, and a timeout in any other state, such as waiting after the
        /// execute command, gives DeviceOfflineFirmwareUpload.
        /// </summary>
        private void OnConnectionTimeout()
        {
            SendStatusMessage(LocalizedText.GUIStrings.Connecting + " - " + LocalizedText.GUIStrings.Timeout);
            
            if (mCurrentState == BootLoaderStates.InitialBootStatusQuery)
            {
                Finished(ConditionCodes.DeviceOfflineNormalStart);
            }
            else
            {
                Finished(ConditionCodes.DeviceOfflineFirmwareUpload);
            }
        }

        /// <summary>
        /// Called by the base with the parsed boot status, which this override does not inspect.
        /// The execute command is sent first, and then the reconnect wait is armed. The status text
        /// tells a reset at the initial query apart from a boot after the program was validated.
        /// </summary>
        protected override void ChangeDeviceBootMode(BootStatusResponse bootStatus)
        {
            Log.Write($"{mIdentifier}: Booting device");
            SendBootExecuteCommand();

            string bootMessage;
            if (mCurrentState == BootLoaderStates.InitialBootStatusQuery)
            {
                bootMessage = LocalizedText.GUIStrings.ResettingDevice + " - " + LocalizedText.GUIStrings.WaitingForBoot;
            }
            else
            {
                bootMessage = LocalizedText.GUIStrings.ProgramValidated + " - " + LocalizedText.GUIStrings.WaitingForBoot;
            }

            mTimeoutTimer.StartTimer(HardwareInterface.CameraSlot == CameraHardwareSlots.Master ? 
                 REBOOT_MASTER_SLOT_CONNECTION_TIMEOUT_SECONDS : REBOOT_CONNECTION_TIMEOUT_SECONDS, 
                 bootMessage, SendStatusMessage, OnConnectionTimeout);
        }

        /// <summary>
        /// The retry monitor is told the command succeeded and the timer is stopped, so that
        /// neither acts after the outcome is reported. The callback receives the result tagged with
        /// the cameras location.
        /// </summary>
        protected override void OnBootProcessFinished(ConditionCodes result)
        {
            mRetryMonitor.CommandWasSuccessful();
            mTimeoutTimer.StopTimer();

            mResultsCallback?.Invoke(new ConditionInfo(result, ConditionLocations.Cameras));
        }

        protected override void OnHardwareResponse(HardwareCommands command, byte[] payload)
        {
            // During the initial query, a camera status or settings message means the camera is
            // sending application traffic instead of bootloader replies. The run ends with
            // UnexpectedFastbootState, and the message is not passed to the base.
            if (mCurrentState == BootLoaderStates.InitialBootStatusQuery)
            {
                if (command == HardwareCommands.CameraStatus || command == HardwareCommands.CameraSettings)
                {
                    Log.Write(Log.Type.ERROR, $"{mIdentifier} received {command} during bootloader, suspect FASTBOOT line is in unexpected active state");
                    Finished(ConditionCodes.UnexpectedFastbootState);
                    return;
                }
            }

            // Every other response goes to the base's bootloader handling.
            base.OnHardwareResponse(command, payload);
        }
    }
}

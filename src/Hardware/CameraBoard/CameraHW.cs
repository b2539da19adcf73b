/*
 * Turns messages from one camera board's hardware interface into typed events, each tagged with
 * the camera's device id. Tool and tag detection payloads are parsed into region data. Raw image
 * pieces and image-complete markers are passed on as they arrive, and command responses go to the
 * base executor. A bootloader status received after startup is treated as a fault: an error event
 * is raised, and if the report shows matching checksums and boot mode, the camera is told to
 * execute its firmware. A disconnect starts reconnecting before the base handles it.
 */
using System;
using ToolControlGUI;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem;
using ToolControlHardware.Communication.Commands;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;

namespace ToolControlDevice.Hardware.CameraBoard
{
    public class CameraHW : AbstractHardwareCommandExecutor, IToolDetectEventProvider, IImageEventProvider, IHardwarCommandExecutorWithErrorEvent
    {
        public event Action<int, byte[]> ImagePieceReceivedEvent;
        public event Action<int> ImageSetCompleteEvent;
        public event Action<int, ToolDetectionRoiData> ToolDetectionReceivedEvent;
        public event Action<int, TagDetectionRoiData> TagDetectionReceivedEvent;
        public event Action<ConditionInfo> HardwareErrorEvent;

        private const int COMMAND_RETRY_ATTEMPTS = 1; // use default of 1

        /// <summary>
        /// For id 3 the executor name is "Camera 3". The id also becomes DeviceId, which every
        /// event carries so listeners can tell cameras apart.
        /// </summary>
        public CameraHW(HardwareInterface hwInterface, int cameraId)
            : base(hwInterface, string.Format("Camera {0}", cameraId), COMMAND_RETRY_ATTEMPTS, cameraId)
        {
        }

        protected override void OnHardwareInterfaceMessageReceivedEvent(HardwareCommands command, byte[] payload)
        {
            switch (command)
            {
                case HardwareCommands.CameraToolDetect:
                    // Parsing happens here, on the receiving side, so subscribers get structured
                    // regions and signatures instead of bytes.
                    ToolDetectionReceivedEvent?.Invoke(DeviceId, new ToolDetectionRoiData(payload));
                    break;

                case HardwareCommands.CameraTagDetect:
                    TagDetectionReceivedEvent?.Invoke(DeviceId, new TagDetectionRoiData(payload));
                    break;

                case HardwareCommands.CameraImageData:
                    // Image pieces are forwarded undecoded; decoding happens in DrawerImageData
                    // once a full set has arrived.
                    ImagePieceReceivedEvent?.Invoke(DeviceId, payload);
                    break;

                case HardwareCommands.CameraImageComplete:
                    ImageSetCompleteEvent?.Invoke(DeviceId);
                    break;

                case HardwareCommands.CommandResponse:
                    ProcessResponse(payload, false);
                    break;

                case HardwareCommands.BootloaderStatus: // Bootloader status only gets sent when we get it in an unexpected state
                    Log.Write(Log.Type.ERROR, $"Camera {DeviceId} received boot status command post boot.  Probably a FASTBOOT fault.");
                    // The payload is parsed only to log it and to check whether recovery is
                    // possible.
                    BootStatusResponse bootStatusHack = new BootStatusResponse(payload);
                    Log.Write(bootStatusHack.LogInfo());

                    // The error event is raised before the recovery check, so it is reported
                    // whether or not a recovery is tried.
                    HardwareErrorEvent?.Invoke(new ConditionInfo(ConditionCodes.MCURecoverAttempted, ConditionLocations.CameraHWUnexpectedBootStatusCommandPostInit, DeviceId.ToString()));

                    // Recovery is attempted only when the computed checksum equals the stored one
                    // and the camera reports it is in boot mode; any other combination is only
                    // logged.
                    if (bootStatusHack.CalculatedChecksum == bootStatusHack.StoredChecksum &&
                        bootStatusHack.BootModeStatus == BootStatusResponse.BootModeStatusValues.inBootMode)
                    {
                        Log.Write($"Camera {DeviceId} checksums match and in boot mode, will tell camera to boot to try and recover");
                        mHardwareInterface.CommandSend(HardwareCommands.BootloaderExecute, new byte[] { 0xA3 });
                    }
                    else
                    {
                        Log.Write(Log.Type.ERROR, $"Camera {DeviceId} not a valid boot status, something is really wrong");
                    }

                    break;
            }
        }

        protected override void OnHardwareInterfaceConnectionChangedEvent(object sender, bool isConnected)
        {
            // Reconnecting starts before the base sees the disconnect.
            if (!isConnected)
            {
                (mHardwareInterface as HardwareInterface)?.StartConnecting();
            }

            base.OnHardwareInterfaceConnectionChangedEvent(sender, isConnected);
        }
    }
}

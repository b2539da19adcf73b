/*
 * Builds the toolbox hardware into the IToolboxHAL by chaining sub-initializers through their
 * result callbacks. It tries the Pi lock board first and moves on to cameras if that succeeds. If
 * the legacy-board code comes back instead, it initializes the battery control board (unless the
 * rechargeable config is Disabled), then the legacy lock board, and then the cameras. After the
 * cameras are up, it compares each camera's image options and ZoomID flag with the configuration.
 * If any camera differs, it puts the system into MaintenanceLocked, rewrites the settings on every
 * camera and returns the system to Idle. Every branch ends in FinishProcess, which reports to the
 * callback given to Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDevice.Hardware.BatteryControlBoard;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.LockBoard;
using ToolControlDevice.Hardware.LockBoard_PI;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class Initializer : IHardwareInitializer
    {
        /// <summary>
        /// The sub-initializers fill in this target. For the battery step it is cast to
        /// IToolboxHalBatteryControlBoard, so it has to implement that interface as well.
        /// </summary>
        private readonly IToolboxHAL mHardwareResult= null;
        private Action<ConditionInfo> mCallback = null;
        private FirmwareVersions mVersionInfo = null;
        /// <summary>
        /// The sub-initializer that is currently running. Each result handler unsubscribes its
        /// StatusUpdated relay before the next step replaces it, so that a finished step stops
        /// forwarding status.
        /// </summary>
        private IHardwareInitializer mCurrentInitializer = null;
        private readonly WcfDeviceParameters mDeviceParameters;
        private readonly WcfConfig mDeviceConfig;

        public event Action<string> StatusUpdated;

        public Initializer(IToolboxHAL buildTarget, WcfDeviceParameters deviceParameters, WcfConfig deviceConfig)
        {
            mHardwareResult = buildTarget;
            mDeviceParameters = deviceParameters;
            mDeviceConfig = deviceConfig;
        }

        private void OnInitializerStatusUpdated(string status)
        {
            StatusUpdated?.Invoke(status);
        }

        /// <summary>
        /// Returns once the first step is launched. Completion is reported only through the
        /// callback.
        /// </summary>
        public void Start(Action<ConditionInfo> callback)
        {
            mCallback = callback;

            // A single FirmwareVersions instance is shared by every sub-initializer in the chain.
            mVersionInfo = new FirmwareVersions();
            Log.Write(mVersionInfo.LogInfo());

            StartLockBoardPiInitialization();
        }

        private void StartLockBoardPiInitialization()
        {
            mCurrentInitializer = new ToolControlDevice.Hardware.LockBoard_PI.Initializer(mHardwareResult, mVersionInfo, mDeviceParameters);
            mCurrentInitializer.StatusUpdated += OnInitializerStatusUpdated;
            mCurrentInitializer.Start(OnLockBoardPiInitializationResult);
        }

        private void OnLockBoardPiInitializationResult(ConditionInfo result)
        {
            mCurrentInitializer.StatusUpdated -= OnInitializerStatusUpdated;

            // SUCCESS means the Pi board is present, so the chain jumps straight to cameras. The
            // legacy code is handled as a branch into the older boards rather than as a failure.
            if (result.Condition == ConditionCodes.SUCCESS)
            {
                StartCameraInitialization();
            }
            else if (result.Condition == ConditionCodes.PROG_FAILURE_TRYING_TO_UPDATE_OTHER_BT_DEVICE_WITH_THIS_FIRMWARE)//code the PI bootloader reports for a legacy lock board, proceed 
            {
                //Update hardware interfaces only if hardware responded
                Log.Write($"Legacy hardware detected ... retrying");

                //we know Lock board 2 is NOT present -- determined in the LockBoardPi initializer
                if(mDeviceParameters.RechargeableHardwareConfig != BatteryControlConfig.Disabled)
                {
                    StartBatteryControlBoardInitialization();
                }
                else
                {
                    Log.Write("Rechargeable hardware not present, initializing lock board");
                    StartLockBoardInitialization();
                }
            }
            else
            {
                FinishProcess(result);
            }
        }

        private void StartBatteryControlBoardInitialization()
        {
            // The explicit cast throws InvalidCastException if the build target does not implement
            // the battery control board interface.
            mCurrentInitializer = new ToolControlDevice.Hardware.BatteryControlBoard.Initializer((IToolboxHalBatteryControlBoard)mHardwareResult, mVersionInfo, mDeviceParameters.RechargeableHardwareConfig);
            mCurrentInitializer.StatusUpdated += OnInitializerStatusUpdated;
            mCurrentInitializer.Start(OnBatteryControlBoardInitializationResult);
        }

        private void OnBatteryControlBoardInitializationResult(ConditionInfo result)
        {
            mCurrentInitializer.StatusUpdated -= OnInitializerStatusUpdated;

            if (result.Condition == ConditionCodes.SUCCESS)
            {
                StartLockBoardInitialization();
            }
            else
            {
                FinishProcess(result);
            }
        }

        private void StartLockBoardInitialization()
        {
            mCurrentInitializer = new ToolControlDevice.Hardware.LockBoard.Initializer(mHardwareResult, mVersionInfo, mDeviceParameters);
            mCurrentInitializer.StatusUpdated += OnInitializerStatusUpdated;
            mCurrentInitializer.Start(OnLockBoardInitializationResult);
        }

        private void OnLockBoardInitializationResult(ConditionInfo result)
        {
            mCurrentInitializer.StatusUpdated -= OnInitializerStatusUpdated;

            if (result.Condition == ConditionCodes.SUCCESS)
            {
                StartCameraInitialization();
            }
            else
            {
                FinishProcess(result);
            }
        }

        private void StartCameraInitialization()
        {
            mCurrentInitializer = new ToolControlDevice.Hardware.Toolbox.CameraInitializer(mVersionInfo);
            mCurrentInitializer.StatusUpdated += OnInitializerStatusUpdated;
            mCurrentInitializer.Start(callback: OnCameraInitializationResult);
        }

        /// <summary>
        /// The camera hardware is stored on the HAL before the result is checked. Even after a
        /// failure, the HAL then holds whatever cameras were initialized, and shutdown can dispose
        /// them. The as cast holds because only StartCameraInitialization leads to this handler.
        /// </summary>
        private void OnCameraInitializationResult(ConditionInfo result)
        {
            Log.Write($"Camera initialization result received: {result?.DevInfo()}");
            mCurrentInitializer.StatusUpdated -= OnInitializerStatusUpdated;
            CameraInitializer cameraInitializer = mCurrentInitializer as CameraInitializer;

            var cameraHardwareReceived = cameraInitializer.InitializedCameraHardwareSet;
            mHardwareResult.CameraSetInterface = cameraHardwareReceived;

            mHardwareResult.StitchedImageProvider = new ImageStitcher(cameraHardwareReceived);
            mHardwareResult.CameraCalibrationDataSet = cameraInitializer.CameraCalibrationDataSet;
            mHardwareResult.ToolDetectEventProvider = new ToolDetectAggregator(cameraHardwareReceived);

            if (result.Condition == ConditionCodes.SUCCESS)
            {
                Log.Write($"Checking camera data results for correct settings");
                // The settings check runs only when camera initialization succeeded. Any other
                // result ends the chain.
                CheckForCorrectSettings(mHardwareResult.CameraCalibrationDataSet, cameraInitializer.CameraHealthDataSet);
            }
            else
            {
                FinishProcess(result);
            }
        }

        private void CheckForCorrectSettings(List<CameraCalibrationData> calDataSet, List<CameraHealthInfo> healthDataSet)
        {
            ImageStorageOptions configuredImageOptions = mDeviceConfig.GetImageStorageOptions();
            // Any returns false for an empty list, so with no cameras nothing is corrected.
            // Example: if the configured options differ from what one camera reports, this is true
            // and the correction path runs.
            bool incorrectImageOptions = calDataSet.Any(ccd => ccd.ImagesToSend != configuredImageOptions);
            // Example: a camera reporting the ZoomID flag while ZoomIDEnabled is false counts as a
            // mismatch.
            bool incorrectOperationalOptions = healthDataSet.Any(hds => 
                hds.OptionsEnabled.HasFlag(CameraHealthInfo.CameraOperationalOptions.ZoomID) != mDeviceParameters.ZoomIDEnabled);

            if (incorrectImageOptions || incorrectOperationalOptions)
            {
                Log.Write(Log.Type.WARN, $"Cameras required setting correction: {(incorrectImageOptions ? "image options" : string.Empty)} {(incorrectOperationalOptions ? "operating options" : string.Empty)}");
                // The cameras are put into MaintenanceLocked before any settings are sent to them.
                SendMaintenanceLockedCommand();
            }
            else
            {
                FinishProcess(new ConditionInfo(ConditionCodes.SUCCESS, ConditionLocations.INITIALIZER_CAMERA_CONFIGURATION_CHECK));
            }
        }

        private void SendMaintenanceLockedCommand()
        {
            // If the HAL has no system mode interface, the result is FatalError, which ends the
            // chain with DEVICE_NOT_AVAILABLE_ERROR.
            mHardwareResult.SendSetSystemMode(SystemModes.MaintenanceLocked, OnPutCamerasInMaintenanceLockedResult);
        }

        private void OnPutCamerasInMaintenanceLockedResult(CommandResults result)
        {
            if (result == CommandResults.Success)
            {
                SendCorrectCameraSettings();
            }
            else
            {
                FinishProcess(new ConditionInfo (ConditionCodes.DEVICE_NOT_AVAILABLE_ERROR, ConditionLocations.INITIALIZER_CAMERA_PUT_MAINT_LOCKED));
            }
        }

        private void SendCorrectCameraSettings()
        {
            // Builds one queue per camera, each holding both commands, so cameras whose settings
            // already match are rewritten as well. The queues report a single ConditionInfo to
            // OnSendCorrectCameraSettingsResult.
            new MultiHardwareCommandQueues(
                mHardwareResult.CameraSetInterface.Select(cam => new HardwareCommandQueue(cam, ConditionLocations.INITIALIZER_SET_CORRECT_CAMERA_SETTINGS, 
                    new List<IHardwareCommandProvider>()
                    {
                        new SetAuditImageOptionsCommand(mDeviceConfig.GetImageStorageOptions(), false),
                        new SetCameraOperationalOptionsCommand(mDeviceParameters.ZoomIDEnabled, null)
                    })).ToList(), OnSendCorrectCameraSettingsResult);
        }

        private void OnSendCorrectCameraSettingsResult(ConditionInfo result)
        {
            if (result.Condition == ConditionCodes.SUCCESS)
            {
                SendIdleCommand();
            }
            else
            {
                FinishProcess(result);
            }
        }

        /// <summary>
        /// Idle is requested only after the settings succeed. If the settings step fails, the chain
        /// finishes without sending Idle.
        /// </summary>
        private void SendIdleCommand()
        {
            mHardwareResult.SendSetSystemMode(SystemModes.Idle, OnReturnCamerasToIdleResult);
        }

        private void OnReturnCamerasToIdleResult(CommandResults result)
        {
            if (result == CommandResults.Success)
            {
                // Reports the same location as the path that needed no correction, so callers see
                // one success location for the configuration check.
                FinishProcess(new ConditionInfo(ConditionCodes.SUCCESS, ConditionLocations.INITIALIZER_CAMERA_CONFIGURATION_CHECK));
            }
            else
            {
                FinishProcess(new ConditionInfo(ConditionCodes.DEVICE_NOT_AVAILABLE_ERROR, ConditionLocations.INITIALIZER_CAMERA_SET_IDLE));
            }
        }

        /// <summary>
        /// Every branch of the chain ends here. The Start callback may receive a null result, which
        /// the ?. in the log line allows for.
        /// </summary>
        private void FinishProcess(ConditionInfo result)
        {
            Log.Write($" Toolbox Initializer complete, reporting results {result?.DevInfo()}");
            mCallback?.Invoke(result);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using static ToolControlDevice.Events;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Live view of every camera at once, with the drawers' scan lines on request, to check the
    /// cameras without changing their calibration. The device is in diagnostics mode and the
    /// cameras in toolbox mode meanwhile; afterwards each camera gets its stored chip settings back
    /// and the cameras return to idle. The callback runs when the view is closed.
    /// </summary>
    public class AllCameraViewsManager
    {
        private readonly IDeviceInfo mInfo;
        private readonly ToolboxHardware mToolboxHardware;
        private readonly Action<object> mCallback;

        public AllCameraViewsManager(IDeviceInfo info, ToolboxHardware toolboxHardware, Action<object> callback)
        {
            mInfo = info;
            mToolboxHardware = toolboxHardware;
            mCallback = callback;

            ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.AllCamerasManagerButton, OnFinished, () =>
            {
                mInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Diagnostics);
                mToolboxHardware.HardwareLayer.SendSetSystemMode(SystemModes.EnterToolboxMode, OnToolboxModeResult);
            });
        }

        //---------------------------------------------------------------------------------------------
        public static ConditionInfo PreConditionCheck(ToolboxHardware toolboxHardware)
        {
            return AbstractCalibrator.PreConditionCheck(toolboxHardware);
        }

        //---------------------------------------------------------------------------------------------
        private void OnToolboxModeResult(CommandResults result)
        {
            if (result != CommandResults.Success)
            {
                OnFinished(new ConditionInfo(ConditionCodes.UnableToEnterCalibrationMode, ConditionLocations.AllCamerasManagerButton, result.ToString()));
                return;
            }

            var hal = mToolboxHardware.HardwareLayer;
            var controllers = hal.CameraSetInterface
                                 .Select(camera => (CameraController)new CameraControllerCameraView(camera, GetCalibrationData(camera.DeviceId), mInfo))
                                 .ToList();
            new MultiCameraControllerVM(GUIStrings.AllCameras, controllers, mInfo, GUIStrings.LiveView, OnViewsDone).Launch();
        }

        //---------------------------------------------------------------------------------------------
        private CameraBoard.CameraCalibrationData GetCalibrationData(int cameraId)
        {
            var dataSet = mToolboxHardware.HardwareLayer.CameraCalibrationDataSet;
            return dataSet.FirstOrDefault(d => d?.CameraId == cameraId) ?? dataSet[0];
        }

        //---------------------------------------------------------------------------------------------
        private void OnViewsDone(ConditionCodes result, MultiCameraControllerVM views)
        {
            if (result == ConditionCodes.SUCCESS)
            {
                views.Dispose(() =>
                {
                    views.FinishCommand.Execute(null);
                    RestoreCameras();
                });
            }
            else
            {
                // A cancelled view has already stopped its cameras.
                RestoreCameras();
            }
        }

        //---------------------------------------------------------------------------------------------
        private void RestoreCameras()
        {
            var hal = mToolboxHardware.HardwareLayer;
            var queues = hal.CameraSetInterface.Select(camera => new HardwareCommandQueue(camera, ConditionLocations.AllCamerasManagerButton,
                new List<IHardwareCommandProvider> { new SendCalDataCommand(GetCalibrationData(camera.DeviceId).CameraChipConfig) })).ToList();
            new MultiHardwareCommandQueues(queues, restoreResult =>
            {
                if (restoreResult.Condition != ConditionCodes.Success)
                {
                    Log.Write(Log.Type.Error, $"Restoring the camera settings failed: {restoreResult.DevInfo()}");
                }

                hal.SendSetSystemMode(SystemModes.Idle, idleResult =>
                    OnFinished(idleResult == CommandResults.Success ? null :
                        new ConditionInfo(ConditionCodes.DEVICE_NOT_AVAILABLE_ERROR, ConditionLocations.INITIALIZER_CAMERA_SET_IDLE)));
            });
        }

        //---------------------------------------------------------------------------------------------
        private void OnFinished(ConditionInfo error)
        {
            if (error != null)
            {
                Log.Write(Log.Type.Error, $"Camera views: {error.DevInfo()}");
                new MessageOverlayVM(error.DisplayString(), mInfo).Launch();
            }

            mInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
            mCallback?.Invoke(null);
        }
    }
}

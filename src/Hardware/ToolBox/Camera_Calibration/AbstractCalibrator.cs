using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDevice.Hardware.Commands;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using static ToolControlDevice.Events;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    /// <summary>
    /// Runs a calibration made of workers (white strip, calibration strip, position strip …), one
    /// after the other. After the user has accepted the warning, the device goes into calibration
    /// mode and the cameras into toolbox mode; when the workers are done, or at the first one that
    /// fails or is cancelled, the device goes back to normal mode and the hardware is initialized
    /// again, so the cameras' new calibration is read in (and saved with the device). A failure is
    /// shown to the user. The caller's callback runs once, at the end.
    /// </summary>
    public abstract class AbstractCalibrator
    {
        protected readonly IDeviceInfo mInfo;
        protected readonly ToolboxHardware mToolboxHardware;
        private readonly Action<object> mCallback;
        private readonly object mFinishLock = new object();
        private Queue<AbstractCalibrationWorker> mWorkers;
        private bool mFinished;

        /// <summary>Drawer of a single-drawer calibration.</summary>
        protected int? Drawer { get; set; }

        protected abstract ConditionLocations Location { get; }

        /// <summary>What the user is warned of before the calibration starts.</summary>
        public abstract string PrestartWarning { get; }

        protected abstract List<AbstractCalibrationWorker> GetWorkers();

        protected AbstractCalibrator(IDeviceInfo info, ToolboxHardware toolboxHardware, Action<object> callback)
        {
            mInfo = info;
            mToolboxHardware = toolboxHardware;
            mCallback = callback;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// None when a calibration can start: the hardware is up (login possible) and cameras with
        /// calibration data are present.
        /// </summary>
        public static ConditionInfo PreConditionCheck(ToolboxHardware toolboxHardware)
        {
            if (toolboxHardware?.SupportsLogin != true)
            {
                return new ConditionInfo(ConditionCodes.ServiceUnavailable, ConditionLocations.___0491_CouldNotLaunchCalibrationProcess);
            }

            var hal = toolboxHardware.HardwareLayer;
            if (hal?.CameraSetInterface == null || !hal.CameraSetInterface.Any() ||
                hal.CameraCalibrationDataSet == null || hal.CameraCalibrationDataSet.Count == 0 || hal.CameraCalibrationDataSet[0] == null)
            {
                return new ConditionInfo(ConditionCodes.CameraUnresponsive, ConditionLocations.___0491_CouldNotLaunchCalibrationProcess);
            }

            return new ConditionInfo(ConditionCodes.None, ConditionLocations.___0491_CouldNotLaunchCalibrationProcess);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Asks the user to go ahead; called by the derived constructor once it is set up.</summary>
        protected void Start()
        {
            new DialogOverlayVM($"{PrestartWarning}{Environment.NewLine}{GUIStrings.AreYouSure}", mInfo, OnPrestartWarningAnswered,
                GUIStrings.Continue, GUIStrings.Cancel).Launch();
        }

        //---------------------------------------------------------------------------------------------
        private void OnPrestartWarningAnswered(bool goAhead)
        {
            if (!goAhead)
            {
                Log.Write($"{GetType().Name}: cancelled by the user before it started");
                mFinished = true;
                mCallback?.Invoke(null);
                return;
            }

            ThreadHelper.BackgroundTaskWithErrorCallback(Location, Finish, () =>
            {
                Log.Write($"{GetType().Name} starting{(Drawer.HasValue ? $" for drawer {Drawer}" : string.Empty)}");
                mInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Calibration);
                var setModeInterface = mToolboxHardware.HardwareLayer.SetSystemModeInterface;
                if (setModeInterface == null)
                {
                    RunWorkers();
                    return;
                }

                setModeInterface.SendCommandToDevice(new SetSystemModeCommand(SystemModes.EnterToolboxMode, result =>
                {
                    if (result == CommandResults.Success)
                    {
                        RunWorkers();
                    }
                    else
                    {
                        Finish(new ConditionInfo(ConditionCodes.UnableToEnterCalibrationMode, Location, result.ToString()));
                    }
                }));
            });
        }

        //---------------------------------------------------------------------------------------------
        private void RunWorkers()
        {
            mWorkers = new Queue<AbstractCalibrationWorker>(GetWorkers());
            StartNextWorker(new ConditionInfo(ConditionCodes.Success, Location));
        }

        //---------------------------------------------------------------------------------------------
        private void StartNextWorker(ConditionInfo previousResult)
        {
            if (previousResult?.Condition != ConditionCodes.Success)
            {
                Finish(previousResult ?? new ConditionInfo(ConditionCodes.Undetermined, Location));
                return;
            }

            if (mWorkers.Count == 0)
            {
                Finish(new ConditionInfo(ConditionCodes.Success, Location));
                return;
            }

            var worker = mWorkers.Dequeue();
            Log.Write($"{GetType().Name}: starting {worker.GetType().Name}, {mWorkers.Count} more to go");
            worker.Start(StartNextWorker);
        }

        //---------------------------------------------------------------------------------------------
        private void Finish(ConditionInfo result)
        {
            lock (mFinishLock)
            {
                if (mFinished)
                {
                    return;
                }

                mFinished = true;
            }

            Log.Write($"{GetType().Name} finished: {result?.DevInfo()}");
            if (result != null && result.Condition != ConditionCodes.Success && result.Condition != ConditionCodes.Cancelled)
            {
                new MessageOverlayVM(result.DisplayString(), mInfo).Launch();
            }

            mInfo.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
            mInfo.HardwareLayer.Reinitialize();
            mCallback?.Invoke(null);
        }
    }
}

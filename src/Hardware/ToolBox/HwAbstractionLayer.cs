/*
 * Holds the toolbox's hardware interfaces, which the initializer chain fills in, and tears them
 * down again on shutdown. Shutdown is a chain of command callbacks. It may start with a PowerDown
 * system mode command. PullThePlugIfNeeded then either turns camera power off and asks the system
 * power controller for a timed power removal, or reboots the lock board. Every branch ends in
 * FinishDisposeInternalHardware, which disposes and nulls the interfaces and then invokes the
 * stored shutdown callback. GetInitializer records the device parameters that
 * ResetBatteryStatusInterface later reads, so it has to run before any battery reset.
 */
using System;
using System.Collections.Generic;
using Common;
using ToolControlDevice.Hardware.BatteryControlBoard;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.LockBoard;
using ToolControlDevice.Hardware.LockBoard_PI;
using ToolControlDevice.Hardware.LockStatus;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class HwAbstractionLayer : IToolboxHAL, IToolboxHalBatteryControlBoard, IHalLockBoard, IHalLockBoard_PI
    {
        /// <summary>
        /// The callback handed to Shutdown. It is kept in a field because the shutdown chain
        /// reaches it through several command callbacks, and FinishDisposeInternalHardware invokes
        /// it at the end of whichever branch ran.
        /// </summary>
        Action<CommandResults> mDisposeCallback;
        /// <summary>
        /// The number of seconds passed to PowerOffCommand. A value of zero or below sends
        /// PullThePlugIfNeeded down the reboot or dispose-only path instead of removing power.
        /// </summary>
        int mRemovePowerAtShutdownTimeout = 0;
        /// <summary>
        /// Stays null until GetInitializer runs, and ResetBatteryStatusInterface dereferences it to
        /// read RechargeableHardwareConfig.
        /// </summary>
        WcfDeviceParameters mDeviceParameters = null;

        /// <summary>
        /// Passes this instance as the build target, so the initializers assign the interface
        /// properties declared below.
        /// </summary>
        public IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters, WcfConfig deviceConfig)
        { 
            mDeviceParameters = deviceParameters;
            return new ToolControlDevice.Hardware.Toolbox.Initializer(this, deviceParameters : deviceParameters, deviceConfig);
        }

        /// <summary>
        /// An emergency shutdown skips the PowerDown mode command and goes straight to
        /// PullThePlugIfNeeded with Success. Otherwise the result of the PowerDown command becomes
        /// the incoming result.
        /// </summary>
        public void Shutdown(int removePowerSeconds, bool emergencyShutdown, Action<CommandResults> callback)
        {
            mRemovePowerAtShutdownTimeout = removePowerSeconds;
            mDisposeCallback = callback;

            if (emergencyShutdown)
            {
                Log.Write(Common.Log.Type.WARN, "Emergency shutdown requested, starting hard shutdown");
                PullThePlugIfNeeded(CommandResults.Success);
            }
            else
            {
                if(SetSystemModeInterface != null)
                {
                    SetSystemModeInterface.SendCommandToDevice(new SetSystemModeCommand(SystemModes.PowerDown, PullThePlugIfNeeded));
                }
                else
                {
                    Log.Write(Log.Type.WARN, "No SetSystemModeInterface to send powerdown command, starting hard shutdown");
                    PullThePlugIfNeeded(CommandResults.Success);
                }
            }
        }

        /// <summary>
        /// The incoming result only reaches the caller on the dispose-only branch. The power-off
        /// and reboot branches report their own command's result instead. Example:
        /// removePowerSeconds 30 with a system power controller turns camera power off and then
        /// sends PowerOffCommand(30); removePowerSeconds 0 sends RebootCommand.
        /// </summary>
        private void PullThePlugIfNeeded(CommandResults result)
        {
            if (mRemovePowerAtShutdownTimeout > 0 && SystemPowerControllerInterface != null)
            {

                // This is a local function so that it can serve as the camera power command's
                // callback. It ignores the camera command's result, so power removal proceeds even
                // if camera power-off failed.
                void powerOff(CommandResults pullPlugCommandResult)
                {
                    Log.Write($"Telling system power controller to remove power in {mRemovePowerAtShutdownTimeout} seconds");
                    SystemPowerControllerInterface.SendCommandToDevice(new PowerOffCommand(mRemovePowerAtShutdownTimeout, OnPlugPullCommandResponse));
                }

                if (CameraPowerControllerInterface != null)
                {
                    Log.Write($"Telling camera power controller to remove all camera power");
                    CameraPowerControllerInterface.SendCommandToDevice(new SetCameraPowerStateCommand(false, powerOff));
                }
                else
                {
                    powerOff(CommandResults.Success);
                }
            }
            else
            {
                if(SetSystemModeInterface != null)
                {
                    Log.Write($"Not powering down ... reboot the Lock Board via the SetSystemModeInterface");
                    SetSystemModeInterface.SendCommandToDevice(new RebootCommand(OnRebootCommandResponse));
                }
                else
                {
                    Log.Write(Log.Type.WARN, "Not powering down and no SetSystemModeInterface to send RebootCommand, just dispose");
                    FinishDisposeInternalHardware(result);
                }
            }
        }

        private void OnRebootCommandResponse(CommandResults result)
        {
            FinishDisposeInternalHardware(result);
        }

        private void OnPlugPullCommandResponse(CommandResults result)
        {
            FinishDisposeInternalHardware(result);
        }

        /// <summary>
        /// Each interface is nulled after it is disposed. A later call therefore skips interfaces
        /// that are already gone, and the shutdown callback is always invoked last.
        /// </summary>
        private void FinishDisposeInternalHardware(CommandResults result)
        {
            if(SetSystemModeInterface != null)
            {
                SetSystemModeInterface.Dispose();
                SetSystemModeInterface = null;
            }

            if (StitchedImageProvider != null)
            {
                StitchedImageProvider.Dispose();
                StitchedImageProvider = null;
            }

            if (ToolDetectEventProvider != null)
            {
                ToolDetectEventProvider.Dispose();
                ToolDetectEventProvider = null;
            }

            DisposeCameraSet();

            DisposeBattery();

            mDisposeCallback?.Invoke(result);
        }

        private void DisposeBattery()
        {
            if (SystemPowerControllerInterface != null)
            {
                SystemPowerControllerInterface.Dispose();
                SystemPowerControllerInterface = null;
            }

            // Only the reference is dropped here. While the reference is null,
            // ResetBatteryStatusInterface falls back to its cached support flag.
            BatteryStatusInterface = null;
        }

        /// <summary>
        /// This is kept separate from mDisposeCallback so that a camera shutoff never triggers the
        /// full shutdown callback.
        /// </summary>
        Action<CommandResults> mShutoffCamerasCallback = null;

        /// <summary>
        /// Sends PowerDown and then disposes only the camera set. The system mode, power, battery
        /// and provider interfaces all stay live.
        /// </summary>
        public void ShutoffCameras(Action<CommandResults> callback)
        {
            mShutoffCamerasCallback = callback;
            if(SetSystemModeInterface != null)
            {
                SetSystemModeInterface.SendCommandToDevice(new SetSystemModeCommand(SystemModes.PowerDown, OnStartCameraShutoffResponse));
            }
            else
            {
                Log.Write(Log.Type.WARN, "No SetSystemModeInterface to send powerdown command, skipping to response");
                OnStartCameraShutoffResponse(CommandResults.Success);
            }
        }

        private void OnStartCameraShutoffResponse(CommandResults result)
        {
            DisposeCameraSet();
            mShutoffCamerasCallback?.Invoke(result);
        }

        /// <summary>
        /// Disposes each camera executor and then nulls the set, so a second call does nothing.
        /// </summary>
        private void DisposeCameraSet()
        {
            if (CameraSetInterface != null)
            {
                foreach (var item in CameraSetInterface)
                {
                    item.Dispose();
                }

                CameraSetInterface = null;
            }
        }

        // Battery control board hardware
        #region IToolboxHalBatteryControlBoard

        public List<CameraCalibrationData> CameraCalibrationDataSet { get; set; }

        /// <summary>
        /// Assigned by the toolbox Initializer after camera initialization. It is enumerated when
        /// corrected settings are sent and again when the cameras are disposed.
        /// </summary>
        public IEnumerable<IHardwarCommandExecutorWithErrorEvent> CameraSetInterface { get; set; }
        public IHardwareCommandExecuter SetSystemModeInterface { get; set; }

        public void SetSystemModeManaged(IDeviceChangeStateTransitionHelper helper)
        {
            helper.ChangeState(this);
        }

        /// <summary>
        /// With no interface, this reports FatalError through the callback synchronously instead of
        /// throwing. The Initializer maps that result to DEVICE_NOT_AVAILABLE_ERROR.
        /// </summary>
        public void SendSetSystemMode(SystemModes newMode, Action<CommandResults> callback)
        {
            if (SetSystemModeInterface != null)
            {
                Log.Write($"Setting system mode to {newMode}");
                SetSystemModeInterface.SendCommandToDevice(new SetSystemModeCommand(newMode, callback));
            }
            else
            {
                Log.Write(Log.Type.ERROR, $"Cannot set system mode to {newMode} because interface is null.  Invoking callback with error.");
                callback?.Invoke(CommandResults.FatalError);
            }
        }

        /// <summary>
        /// Remembers that reset was supported, because the reset itself nulls
        /// BatteryStatusInterface, and a later reset would otherwise have nothing to ask.
        /// </summary>
        bool mBatteryInterfaceSupportsResetCached = false;

        public void ResetBatteryStatusInterface(Action<ConditionInfo> resultCallback)
        {
            // Example: the first call finds an interface that reports true, resets it and caches
            // true. On a second call the interface is null, so the ?? operator yields the cached
            // true and the reset is allowed. A non-null interface that reports false refuses the
            // reset whatever the cache holds.
            if(BatteryStatusInterface?.SupportsBatterySystemReset ?? mBatteryInterfaceSupportsResetCached)//if null, use cache
            {
                Log.Write($"Resetting battery status interface");
                mBatteryInterfaceSupportsResetCached = true;

                DisposeBattery();
                // Blocks the calling thread for five seconds before reinitializing.
                System.Threading.Thread.Sleep(5000);//wait for device and port to close

                //reinitialize the rechargeable hardware only
                new ToolControlDevice.Hardware.BatteryControlBoard.Initializer(this, new FirmwareVersions(), mDeviceParameters.RechargeableHardwareConfig)
                    .Start(resultCallback);
            }
            else
            {
                Log.Write(Log.Type.ERROR, $"Resetting battery status interface NOT SUPPORTED");
                resultCallback?.Invoke(new ConditionInfo(ConditionCodes.NOT_SUPPORTED_ERROR, ConditionLocations.WCF_RESETBATTERY_1408));
            }
        }

        /// <summary>
        /// Identifies the board from the runtime type of the camera power controller. It returns
        /// null when neither type matches or the controller is unset.
        /// </summary>
        public string HwInfo
        {
            get
            {
                if(CameraPowerControllerInterface is LockBoardHW)
                {
                    return "Lockboard: Legacy";
                }
                else if(CameraPowerControllerInterface is LockBoardPiHW)
                {
                    return "Lockboard: PI";
                }

                return null;
            }
        }

        public IHardwareCommandExecuter CameraPowerControllerInterface { get; set; }

        public IHardwareCommandExecuter SystemPowerControllerInterface { get; set; }

        public IBatteryStatusProvider BatteryStatusInterface { get; set; }
 
        public IStitchedImageSetProvider StitchedImageProvider { get; set; }

        public IDrawerStateChangeEventProvider DrawerStateChangeProvider { get; set; }

        public IToolDetectionSummaryEventProvider ToolDetectEventProvider { get; set; }

        public ILockStatusProvider LockStatusInterface { get; set; }

        /// <summary>
        /// Defaults to false until an initializer sets it.
        /// </summary>
        public bool SupportsSetSystemMode { get; set; } = false;

        #endregion

    }
}

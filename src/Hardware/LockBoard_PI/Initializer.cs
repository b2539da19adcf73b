/*
 * Brings the lock board up and reports one ConditionInfo to the caller. Start creates the socket
 * interface and a bootloader, subscribes to its status, starts it with OnBootloaderResult, and
 * then starts connecting. When the bootloader passes, a LockBoardPiHW is built and sends a lock
 * delay command, and that command's result becomes Pass or Fail. Every ending goes through
 * FinishProcess: a bootloader failure, the lock setup result, an exception in Start, or Dispose.
 * FinishProcess sends only the first result, tears down the bootloader, wires the HAL on Pass, and
 * then calls the callback.
 */
using System;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.LockBoard_PI
{
    public class Initializer : IHardwareInitializer
    {
        public event Action<string> StatusUpdated;

        /// <summary>
        /// Guards mResultsSent, so only one of several competing completions reaches the callback.
        /// </summary>
        private readonly object mResultsLock = new object();

        private LockBoardPiHW mInitializedInterface;
        private Action<ConditionInfo> mCallback;
        private HardwareInterface mHardwareInterface;
        private IHalLockBoard_PI mHal;
        private readonly FirmwareVersions mFirmwareVersions;
        private readonly WcfDeviceParameters mDeviceParameters;
        private LockBoardPiBootloader mBootloader;
        /// <summary>
        /// Cleared by Start and set by the first FinishProcess call, which makes every later call
        /// do nothing.
        /// </summary>
        private bool mResultsSent;

        public Initializer(IHalLockBoard_PI hal, FirmwareVersions versionInfo, WcfDeviceParameters deviceParameters)
        {
            mHal = hal;
            mFirmwareVersions = versionInfo;
            mDeviceParameters = deviceParameters;
        }

        public void Dispose()
        {
            // Reports Fail only if no result has been sent yet; after a completed run this call
            // has no effect on the callback.
            FinishProcess(new ConditionInfo(ConditionCodes.Fail, ConditionLocations.LockBoardPi, null));
            mHardwareInterface = null;
        }

        public void Start(Action<ConditionInfo> callback)
        {
            // Cleared first, so a new Start can report a result again.
            mResultsSent = false;
            mCallback = callback;
            try
            {
                mHardwareInterface = new HardwareInterface();
                mBootloader = new LockBoardPiBootloader(mHardwareInterface, mFirmwareVersions);
                mBootloader.StatusUpdated += OnBootloaderStatusUpdated;
                // The result callback is registered before the connection starts.
                mBootloader.Start(OnBootloaderResult);
                mHardwareInterface.StartConnecting();
            }
            catch (Exception e)
            {
                Common.Log.Write(e);
                // An exception while creating or starting these objects ends the run with Fail,
                // and the bootloader is torn down if it already exists.
                FinishProcess(new ConditionInfo(ConditionCodes.Fail, ConditionLocations.LockBoardPi, null));
            }
        }

        private void OnBootloaderStatusUpdated(string status)
        {
            StatusUpdated?.Invoke(GUIStrings.LockBoardPi + ": " + status);
        }

        private void FinishProcess(ConditionInfo result)
        {
            lock (mResultsLock)
            {
                if(!mResultsSent)
                {
                    mResultsSent = true;
                    if (mBootloader != null)
                    {
                        mBootloader.StatusUpdated -= OnBootloaderStatusUpdated;
                        mBootloader.Dispose();
                        mBootloader = null;
                    }

                    // Pass comes only from OnLockSetupResult, after mInitializedInterface has been
                    // set. That one object serves as the camera power, system mode and system
                    // power interface, and its three providers fill the remaining HAL slots.
                    if (result.Condition == ConditionCodes.Pass)
                    {
                        mHal.CameraPowerControllerInterface = mInitializedInterface;
                        mHal.SetSystemModeInterface = mInitializedInterface;
                        mHal.DrawerStateChangeProvider = mInitializedInterface.DrawerStateChangeEventProvider;
                        mHal.LockStatusInterface = mInitializedInterface.LockStatusProvider;
                        mHal.BatteryStatusInterface = mInitializedInterface.BatteryStatusProvider;
                        mHal.SystemPowerControllerInterface = mInitializedInterface;
                    }
                    else if (result.Condition == ConditionCodes.FirmwareVersionMismatch || result.Condition == ConditionCodes.PROG_FAILURE_TRYING_TO_UPDATE_OTHER_BT_DEVICE_WITH_THIS_FIRMWARE)
                    {
                        // Only these two failure codes dispose and drop the socket interface;
                        // other failures leave it in place.
                        mHardwareInterface.Dispose();
                        mHardwareInterface = null;
                    }

                    // The callback runs while mResultsLock is held.
                    mCallback?.Invoke(result);
                }
            }
        }

        private void OnBootloaderResult(ConditionInfo result)
        {
            Common.Log.Write((object)result);
            if (result.Condition == ConditionCodes.Pass)
            {
                // The working interface is built on the same socket interface the bootloader used.
                mInitializedInterface = new LockBoardPiHW(mHardwareInterface, mDeviceParameters.RechargeableHardwareConfig);
                // Start is not finished until this command answers; OnLockSetupResult turns its
                // result into the final condition.
                mInitializedInterface.SendCommandToDevice(new SetLockDelayCommand(mDeviceParameters.UnlockDelayCount, mDeviceParameters.LockDelayCount, OnLockSetupResult));
            }
            else
            {
                FinishProcess(result);
            }
        }

        private void OnLockSetupResult(CommandResults result)
        {
            // Any result other than Success counts as Fail.
            var code = result == CommandResults.Success ? ConditionCodes.Pass : ConditionCodes.Fail;
            FinishProcess(new ConditionInfo(code, ConditionLocations.LockBoardPi, null));
        }
    }
}

namespace ToolControlDevice.Hardware.LockBoard
{
    using System;
    using Common;
    using ToolControlDevice.Hardware.Commands;
    using ToolControlDevice.Hardware.Interfaces;
    using ToolControlHardware.Communication.Commands;
    using ToolControlSystem;
    using ToolControlSystem.Enums;
    using ToolControlSystem.LocalizedText;
    using ToolControlSystem.Wcf;

    /// <summary>
    /// Brings the lock board up in order: connect, run the bootloader (with a firmware update if
    /// needed), then send the lock delay setup. Only then are the board interfaces published to the
    /// HAL.
    /// </summary>
    public class Initializer : IHardwareInitializer
    {
        private LockBoardHW mInitializedInterface;

        private Action<ConditionInfo> mCallback;
        private HardwareInterface mHardwareInterface;
        private IHalLockBoard mHal;
        private FirmwareVersions mFirmwareVersions;
        private WcfDeviceParameters mDeviceParameters;

        private LockBoardBootloader mBootloader;

        private bool mResultsSent;
        private object mResultsLock = new object();

        public event Action<string> StatusUpdated;

        public Initializer(IHalLockBoard hal, FirmwareVersions versionInfo, WcfDeviceParameters deviceParameters)
        {
            this.mHal = hal;
            this.mFirmwareVersions = versionInfo;
            this.mDeviceParameters = deviceParameters;
        }

        /// <summary>
        /// Reports a failure if no result has been sent yet. FinishProcess ignores this when a
        /// result was already delivered.
        /// </summary>
        public void Dispose()
        {
            this.FinishProcess(new ConditionInfo(ConditionCodes.ToolInit_FailedMisc, ConditionLocations.LockBoard));
            this.mHardwareInterface = null;
        }

        public void Start(Action<ConditionInfo> callback)
        {
            this.mResultsSent = false;
            this.mCallback = callback;

            /*
             * Instance the hardware interface and bootloader object
             * then call the bootloader start with a delegate to OnBootloaderResult so it will
             * perform the boot process, and then we will be notified with boot results.
             * 
             * Should everything go smoothly we will end up in OnBootloaderResult with
             * SUCCESS with boot reulst then go to the method that will finish off 
             * this process and return the results by way of the initial callBack argument delegate
             */

            // guard against hardware interface not initializing
            try
            {
                this.mHardwareInterface = new HardwareInterface();
                this.mBootloader = new LockBoardBootloader(this.mHardwareInterface, this.mFirmwareVersions);

                this.mBootloader.StatusUpdated += this.OnBootloaderStatusUpdated;
                this.mBootloader.Start(this.OnBootloaderResult);

                this.mHardwareInterface.StartConnecting();
            }
            catch (Exception e)
            {
                Log.Write(e);
                // if this happens prematurely, we won't have called back yet, send a failed response
                this.FinishProcess(new ConditionInfo(ConditionCodes.ToolInit_FailedMisc, ConditionLocations.LockBoard));
            }
        }

        private void OnBootloaderStatusUpdated(string status)
        {
            if (this.StatusUpdated != null)
            {
                this.StatusUpdated.Invoke(GUIStrings.LockBoard + ": " + status);
            }
        }

        /// <summary>
        /// Guarded so the callback fires exactly once, whether the result comes from success, a
        /// bootloader failure, an exception or Dispose.
        /// </summary>
        private void FinishProcess(ConditionInfo result)
        {
            lock (this.mResultsLock)
            {
                if (this.mResultsSent == false)
                {
                    this.mResultsSent = true;

                    if (this.mBootloader != null)
                    {
                        this.mBootloader.StatusUpdated -= this.OnBootloaderStatusUpdated;
                        this.mBootloader.Dispose();
                        this.mBootloader = null;
                    }

                    // The interfaces are published only on success, so mInitializedInterface must
                    // have been created by OnBootloaderResult before a None result reaches this
                    // point.
                    if (result.Condition == ConditionCodes.None)
                    {
                        this.mHal.CameraPowerControllerInterface = this.mInitializedInterface;
                        this.mHal.SetSystemModeInterface = this.mInitializedInterface;
                        this.mHal.DrawerStateChangeProvider = this.mInitializedInterface.DrawerStateChangeEventProvider;
                        this.mHal.LockStatusInterface = this.mInitializedInterface.LockStatusProvider;
                    }

                    this.mCallback?.Invoke(result);
                }
            }
        }

        private void OnBootloaderResult(ConditionInfo result)
        {
            Log.Write(result);

            // on success, program remotely created object
            if (result.Condition == ConditionCodes.None)
            {
                /*
                 * At this point we can start making calls by instancing our remote interface object
                 * The HardwareInterface object is the physical communictions stack, and we have now
                 * communicated with the boot loader and done the fw update, so the device can be talked to from
                 * */

                this.mInitializedInterface = new LockBoardHW(this.mHardwareInterface);

                // Boot success alone does not finish init. The result is reported only after the
                // board accepts the unlock and lock delay counts.
                this.mInitializedInterface.SendCommandToDevice(new SetLockDelayCommand(this.mDeviceParameters.UnlockDelayCount, this.mDeviceParameters.LockDelayCount, OnLockSetupResult));
            }
            else
            {
                this.FinishProcess(result);
            }
        }

        private void OnLockSetupResult(CommandResults result)
        {
            var condition = ConditionCodes.None;

            if (result != CommandResults.Success)
            {
                condition = ConditionCodes.ToolInit_FailedMisc;
            }

            this.FinishProcess(new ConditionInfo(condition, ConditionLocations.LockBoard));
        }
    }
}

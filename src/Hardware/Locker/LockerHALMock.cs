/*
 * Simulates the locker hardware layer in software, so the rest of the system can run without a
 * device. Commands passed to SendCommandToDevice are answered on thread-pool tasks after short
 * sleeps. Door, relay and battery changes are announced through events rather than returned.
 * mLastDoorStatus is the shared door state: unlock, status requests and test injections read it
 * and replace it. The door, power-controller and tag-reader getters can return null once
 * InitializeResult, called through the initializer from GetInitializer, has recorded that the
 * selected result was not Success. Tag reads replay whatever set was last injected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThingMagic.Gen2;
using Common;
using ToolControlDevice.Hardware.BatteryControlBoard;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.RfidReaders;
using ToolControlDevice.Hardware.RfidReaders.ThingMagicReader;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Locker
{
    public class LockerHALMock : ILockerHAL, ILockerHalBatteryControlBoard, IToolboxHalBatteryControlBoard, IDoorStatusProvider, IBatteryStatusProvider, ITagReader, IDisposable, IHardwareCommandExecuter
    {
        /// <summary>
        /// Last door state reported. Each door event replaces it, and status requests and the end
        /// of the unlock sequence read it back.
        /// </summary>
        private DoorStatusData mLastDoorStatus;
        private volatile bool mResettingBatterySystem = false;
        public bool InitWillSucceed { get; set; } = true;
        /// <summary>
        /// Returned by every ReadTags call until InjectTagReadData replaces it. It starts as an
        /// empty set.
        /// </summary>
        private RfidReadSet mNextReadData = new RfidReadSet(new List<string>(0));
        /// <summary>
        /// Set only through SetConfiguration, so it always holds the result of deserializing a
        /// configuration string.
        /// </summary>
        private RfidConfigSettings mCurrentSettings;
        /// <summary>
        /// Chosen by SetInitializeResult and read when the initializer asks InitializeResult for
        /// its outcome.
        /// </summary>
        private ConditionCodes mSelectedInitResult;
        public string Model { get; } = "Locker Emulator";
        private bool mTagReaderInterfaceIsGood = true;
        /// <summary>
        /// Starts true, so the interface getters return this object before any initializer has run.
        /// InitializeResult can turn it off.
        /// </summary>
        private bool mInitializedSuccess = true;

        public LockerHALMock(bool lockedAtInit = true, bool doorClosedAtInit = true)
        {
            // The first flag starts false. The unlock sequence sets it, and FinishLockEnergize
            // clears it again.
            mLastDoorStatus = new DoorStatusData(false, lockedAtInit, doorClosedAtInit);
        }

        public int DeviceId { get; }

        public IDoorStatusProvider DoorStatusInterface
        {
            get
            {
                // This mimics the real HAL where failed initialization results in Null interface
                // (when we don't call SetDoorStatusInterface, for example)
                if (!mInitializedSuccess)
                    return null;

                return this;
            }
            set
            {
                throw new NotSupportedException();
            }
        }
        public event Action<DoorStatusData> DoorStatusUpdated;

        public void Dispose()
        {
            Log.Write("Mock Dispose");
        }

        public int MilliSecsToScan
        {
            // Reads through to the current reader settings. GetInitializer and
            // GetTagReaderInitializer fill these with the read time from the device parameters.
            get { return mCurrentSettings.DefaultScanTimeMsecs; }
            set { mCurrentSettings.DefaultScanTimeMsecs = value; }
        }

        public void SendCommandToDevice(IHardwareCommandProvider provider)
        {
            // We want this to be asynchronous for better fidelity to the Locker's response mechanism
            // Synchronous seems to cause some deadlock problems, with the framework flying off the rails
            //  in total pursuit of responding after being synchronously triggered

            if (provider is UnlockDoorCommand)
            {
                // Unlock sequence: acknowledge after 10 ms, then 100 ms later report the door
                // unlocked and closed with the first flag set. After another 6 s, clear that flag
                // while keeping whatever lock and closed state is current by then.
                Task.Run(() =>
                {
                    Thread.Sleep(10);
                    // Every simulated reply is a two-byte zero buffer, followed by Finished so the
                    // command can complete.
                    provider.ProcessResponse(new byte[2]);
                    provider.Finished();
                    Thread.Sleep(100);
                    TestDoorStatusInterface(new DoorStatusData(true, false, true));
                    Thread.Sleep(6000);
                    FinishLockEnergize();
                });
            }
            else if (provider is DoorStatusRequestCommand)
            {
                Task.Run(() =>
                {
                    Thread.Sleep(10);
                    provider.ProcessResponse(new byte[2]);
                    provider.Finished();
                    Thread.Sleep(100);
                    // Reports the stored state as it is when the task reaches this point, not as
                    // it was when the request was sent.
                    TestDoorStatusInterface(mLastDoorStatus);
                });
            }
            else if (provider is SetRelayStateCommand)
            {
                Task.Run(() =>
                {
                    Thread.Sleep(10);
                    // The first payload byte selects the relay state: 0 reports the power strip
                    // de-energized, and any other value reports it energized. The event fires
                    // before the command is acknowledged.
                    byte[] setting = provider.GetCommandPayload();
                    if (setting[0] == 0)
                        PowerStripIsEnergizedChanged?.Invoke(false);
                    else
                        PowerStripIsEnergizedChanged?.Invoke(true);

                    provider.ProcessResponse(new byte[2]);
                    provider.Finished();
                });
            }
            else
            {
                Task.Run(() =>
                {
                    Thread.Sleep(10);
                    provider.ProcessResponse(new byte[2]);
                    provider.Finished();
                });
            }
            
        }

        public event Action<bool> PowerStripIsEnergizedChanged;

        public void TestDoorStatusInterface(DoorStatusData newStatus)
        {
            // The state is stored synchronously, so a following status request sees it.
            // Subscribers run on a pool task, not on the caller's thread.
            mLastDoorStatus = newStatus;
            Task.Run(() => DoorStatusUpdated?.Invoke(newStatus));
        }

        private void FinishLockEnergize()
        {
            // Keeps the lock and closed flags from the latest state, so a door opened during the 6
            // s wait stays open in the final report.
            DoorStatusData newStatus = new DoorStatusData(false, mLastDoorStatus.IsLocked, mLastDoorStatus.IsClosed);
            TestDoorStatusInterface(newStatus);
        }

        public IBatteryStatusProvider BatteryStatusInterface
        {
            get
            {
                // No battery interface is exposed while a battery system reset is flagged.
                if (mResettingBatterySystem)
                    return null;
                return this;
            }
            set { throw new NotSupportedException(); }
        }
        public event Action<BatteryControlStatus> BatteryStatusUpdated;
        public bool SupportsBatterySystemReset => true;
        
        public void TestBatteryStatusUpdated(BatteryControlStatus status)
        {
            // With AC present, the status is only forwarded. Without AC, the application shuts
            // down unless a battery allowed by the configuration can carry the load.
            if (!status.AC_Present)
            {
                switch (status.Config)
                {
                    case BatteryControlConfig.None:
                        PullThePlug();
                        break;
                    case BatteryControlConfig.UpsOnly:
                        // A usable battery is one that does not need a recharge and has charge
                        // above zero. For example, a UPS-only box whose only UPS-slot battery
                        // reports ChargeLevel 0 finds none and shuts down.
                        if (!status.BatteryStatuses.Any(b => b.UpsSlot && b.BatteryState != BatteryState.RechargeRequired && b.ChargeLevel > 0))
                            PullThePlug();
                        break;
                    case BatteryControlConfig.BatteryOnly:
                        // In this configuration, only batteries outside the UPS slot count.
                        if (!status.BatteryStatuses.Any(b=>!b.UpsSlot && b.BatteryState != BatteryState.RechargeRequired && b.ChargeLevel > 0))
                            PullThePlug();
                        break;
                    case BatteryControlConfig.Hybrid:
                        if(!status.BatteryStatuses.Any(b=>b.BatteryState != BatteryState.RechargeRequired && b.ChargeLevel > 0))
                            PullThePlug();
                        break;
                }
            }

            // The event is still raised after a shutdown has been requested.
            Task.Run(() => BatteryStatusUpdated?.Invoke(status));
        }

        private void PullThePlug()
        {
            ThreadHelper.ShutdownApplication(true);
        }

        public IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters)
        {
            // Resets the reader settings first, so MilliSecsToScan matches the configured read
            // time for this device.
            SetDefaultReaderConfig(deviceParameters.RfidReadTimeMilliSecs);

            // InitializeResult supplies the outcome and decides whether the interfaces are
            // exposed. OnInitUtilityCallback republishes the stored door state.
            return new HardwareInitializerMock(InitWillSucceed, 5, InitializeResult, OnInitUtilityCallback, "Simulating hardware initialization");
        }

        private void OnInitUtilityCallback(ConditionInfo obj)
        {
            TestDoorStatusInterface(mLastDoorStatus);
        }

        private void SetDefaultReaderConfig(int rfidReadTimeMilliSecs)
        {
            SetConfiguration(ThingMagicReaderSettingsSerializer.SerializeToString(new RfidConfigSettings
            {
                ReadPower = 3000,
                Session = Session.S1,
                Tari = Tari.TARI_25US,
                LinkFrequency = LinkFrequency.LINK250KHZ,
                UseDynamicQ = true,
                StaticQ = 7,
                TagEncoding = TagEncoding.M4,
                Target = Target.A,
                AntennaTargetSetting = RfidAntennaTargetSettings.AutoTargetAll,
                DefaultScanTimeMsecs = rfidReadTimeMilliSecs,
            }));
        }

        public IHardwareInitializer GetTagReaderInitializer(WcfDeviceParameters deviceParameters)
        {
            SetDefaultReaderConfig(deviceParameters.RfidReadTimeMilliSecs);

            // No result function is passed here. The callback marks the tag reader good only when
            // the reported condition is Success.
            return new HardwareInitializerMock(InitWillSucceed, 5, null, OnTagReaderInitializeResult, "Simulating hardware initialization");
        }

        public void Shutdown(int removePowerSeconds, bool emergencyShutdown, Action<CommandResults> callback)
        {
            // The parameters are ignored, and success is reported after one second on a pool task.
            Task.Run(() =>
            {
                Thread.Sleep(1000);
                callback?.Invoke(CommandResults.Success);
            });
        }

        public RfidReadSet ReadTags(int millisecToRead)
        {
            // The flag is not cleared here, so each later scan keeps failing until it is set back
            // to false.
            if(SimulateReadFailureAtNextScan)
                throw new ThingMagic.ReaderException("Simulated read failure");

            // Blocks the caller for the full requested time before returning the injected set.
            Thread.Sleep(millisecToRead);
            return mNextReadData;
        }

        public void InjectTagReadData(RfidReadSet data)
        {
            mNextReadData = data;
        }
        public bool SimulateReadFailureAtNextScan { get; set; }

        public string GetReaderInfo()
        {
            return "This is a software simulated RFID tag reader";
        }

        public void ConfigureRegion()
        {

        }

        public void SetConfiguration(string serializedConfigString)
        {
            // Replaces the whole settings object, so any earlier change made through
            // MilliSecsToScan is replaced.
            mCurrentSettings = ThingMagicReaderSettingsSerializer.DeserializeFromString(serializedConfigString);
        }

        public string GetConfigurationString()
        {
            return ThingMagicReaderSettingsSerializer.SerializeToString(mCurrentSettings);
        }


        public IHardwareCommandExecuter SystemPowerControllerInterface
        {
            get
            {
                // This mimics the real HAL where failed initialization results in Null interface
                // (when we don't call SetInterface, for example)
                if (!mInitializedSuccess)
                    return null;

                return this;
            }
            set { }
        }

        public ITagReader TagReaderInterface
        {
            get
            {
                // The reader is exposed only after both a successful initialization and a non-null
                // assignment to this property.
                if (mTagReaderInterfaceIsGood && mInitializedSuccess)
                {
                    return this;
                }

                return null;
            }
            set
            {
                // Only whether the value is null is recorded. The getter returns this object
                // whatever was assigned.
                if (value == null)
                    mTagReaderInterfaceIsGood = false;
                else
                    mTagReaderInterfaceIsGood = true;

                Log.Write($"TagReaderInterface set in simulator.  InterfaceIsGood = {mTagReaderInterfaceIsGood}");
            }
        }
        
        private void OnTagReaderInitializeResult(ConditionInfo result)
        {
            if (result.Condition == ConditionCodes.Success)
                TagReaderInterface = this;
        }

        public void SetBatteryEjectMode(bool isEjectMode, Action<CommandResults> resultCallback)
        {
            throw new NotImplementedException();
        }

        public void UnlockDoor(Action<CommandResults> callback)
        {
            SendCommandToDevice(new UnlockDoorCommand(callback));
        }

        public void DoorStatusRequest(Action<CommandResults> callback)
        {
            SendCommandToDevice(new DoorStatusRequestCommand(callback));
        }

        private ConditionCodes InitializeResult()
        {
            // Any result other than Success makes the door, power-controller and tag-reader
            // getters return null.
            mInitializedSuccess = mSelectedInitResult == ConditionCodes.Success;

            return mSelectedInitResult;
        }

        public void SetInitializeResult(ConditionCodes result)
        {
            // Must be called before the initializer asks for its result; otherwise the field's
            // default value is used.
            mSelectedInitResult = result;
        }

        public void SetGpOutput(int portNumber, bool state)
        {
            throw new NotImplementedException();
        }
    }
}

/*
 * Simulates locker hardware so the locker can run without real devices, sitting between a
 * LockerHALMock and a UI that binds to its properties and commands. Door commands build
 * DoorStatusData and push it into the mock. The mock's DoorStatusUpdated event then updates
 * DoorIsOpen, Locked and LockEnergized, and refreshes which commands can run. Tool tags come from
 * the database for this device's location, shown as editable rows, and are then injected into the
 * mock as the next RFID read set. A battery section keeps a UPS and six external simulated
 * batteries, and sends their combined status to the mock on a 15-second timer and whenever AC or
 * insertion changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common;
using Common.Timers;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.DoorStatus;
using ToolControlDevice.Hardware.RfidReaders;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Locker
{
    /// <summary>
    /// Owns event subscriptions on the mock and a battery timer, so Dispose must be called to
    /// detach and stop them.
    /// </summary>
    public class HALSimulatorLockerVM : NotifyPropertyChangedBase
    {
        private bool mDoorIsOpen;
        private bool mLocked;
        private bool mLockEnergized;
        private bool mManuallyEditingTags;
        private bool mSimulateScanError;
        private bool mNoLockAtDoorCloseError;
        private bool mReaderInitError;
        private ObservableCollectionRange<TagEmulatorDataDisplay> mToolData;

        private readonly LockerHALMock mLockerHAL;
        private readonly IDeviceInfo mInfo;

        public ICommand OpenDoorCommand { get; }
        public ICommand CloseDoorCommand { get; }
        public ICommand ManualTagChangeCommand { get; }
        public ICommand SpontaneousRelockCommand { get; }

        public bool DoorIsOpen
        {
            get => mDoorIsOpen;
            set
            {
                mDoorIsOpen = value;
                OnPropertyChanged(nameof(DoorIsOpen));
            }
        }
        public bool Locked
        {
            get => mLocked;
            set
            {
                mLocked = value;
                OnPropertyChanged(nameof(Locked));
            }
        }
        public bool LockEnergized
        {
            get => mLockEnergized;
            set
            {
                mLockEnergized = value;
                OnPropertyChanged(nameof(LockEnergized));
            }
        }
        public bool ManuallyEditingTags
        {
            get => mManuallyEditingTags;
            set
            {
                mManuallyEditingTags = value;
                OnPropertyChanged(nameof(ManuallyEditingTags));
            }
        }
        /// <summary>
        /// Starts true, so a fresh simulator's first injected read set includes a diagnostic tag.
        /// </summary>
        private bool mIncludeDiagnosticTag = true;
        public bool IncludeDiagnosticTag
        {
            get => mIncludeDiagnosticTag;
            set
            {
                if (mIncludeDiagnosticTag != value)
                {
                    mIncludeDiagnosticTag = value;
                    // Re-injects right away so the mock's next scan reflects the new choice
                    // without a door cycle.
                    InjectToolDataIntoHardware();
                    OnPropertyChanged(nameof(IncludeDiagnosticTag));
                }
            }
        }
        public bool SimulateScanError
        {
            get => mSimulateScanError;
            set
            {
                mSimulateScanError = value;
                // Only forwarded to the mock, whose flag applies to the next scan, so a later scan
                // can succeed while this checkbox still reads true.
                mLockerHAL.SimulateReadFailureAtNextScan = value;
                OnPropertyChanged(nameof(SimulateScanError));
            }
        }
        public bool NoLockAtDoorCloseError
        {
            get => mNoLockAtDoorCloseError;
            set
            {
                mNoLockAtDoorCloseError = value;
                OnPropertyChanged(nameof(NoLockAtDoorCloseError));
            }
        }
        public bool ReaderInitError
        {
            get => mReaderInitError;
            set
            {
                mReaderInitError = value;
                // Inverted on purpose: ticking the error box means initialization will not
                // succeed.
                mLockerHAL.InitWillSucceed = !value;
                OnPropertyChanged(nameof(ReaderInitError));
            }
        }

        private bool mPowerStripIsActive = true;
        public bool PowerStripIsActive
        {
            get => mPowerStripIsActive;
            set
            {
                mPowerStripIsActive = value;
                OnPropertyChanged(nameof(PowerStripIsActive));
            }
        }

        public ObservableCollectionRange<TagEmulatorDataDisplay> ToolData
        {
            get => mToolData;
            private set
            {
                mToolData = value;
                OnPropertyChanged(nameof(ToolData));
            }
        }

        /// <summary>
        /// Choices offered for SelectedInitResult, with NO_ERROR_CONDITION first for a normal
        /// start.
        /// </summary>
        public List<ConditionCodes> InitConditions { get; } = new List<ConditionCodes>
        {
            ConditionCodes.NO_ERROR_CONDITION,
            ConditionCodes.LockerSoftwareMissing,
            ConditionCodes.NoLocationCfgMatch,
        };

        public HALSimulatorLockerVM(LockerHALMock lockerHAL, IDeviceInfo info)
        {
            mLockerHAL = lockerHAL;
            mLockerHAL.DoorStatusUpdated += OnDoorStatusUpdated;
            mLockerHAL.PowerStripIsEnergizedChanged += OnPowerStripIsEnergizedChanged;
            mInfo = info;
            OpenDoorCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.OpenDoorCommand, HandlerType.DoorOutput, true)
            {
                CanExecuteDelegate = x => OpenDoorCommandCanExecute(),
                ExecuteDelegate = x => OpenDoorCommandExecute()
            };
            CloseDoorCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.CloseDoorCommand, HandlerType.DoorOutput, true)
            {
                CanExecuteDelegate = x => CloseDoorCommandCanExecute(),
                ExecuteDelegate = x => CloseDoorCommandExecute()
            };
            ManualTagChangeCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.ManualTagChangeCommand, HandlerType.DoorOutput, true)
            {
                CanExecuteDelegate = x => ManualTagChangeCommandCanExecute(),
                ExecuteDelegate = x => ManualTagChangeCommandExecute()
            };
            SpontaneousRelockCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.SpontaneousRelockCommand, HandlerType.DoorOutput, true)
            {
                CanExecuteDelegate = x => SpontaneousRelockCommandCanExecute(),
                ExecuteDelegate = x => SpontaneousRelockCommandExecute()
            };
            // init battery collections so the simulator has them.
            InitBatteryCollections();
            RechargeableHardwareConfig = BatteryControlConfig.UpsAndInternalBatteries;
            // InitBatteryCollections set this from HasUpsBattery or HasExternalBatteries while
            // both were still false, so setting true here is a real change: it sends a first
            // status and starts the timer.
            GenerateBatteryUpdates = true;
            AC_PluggedIn = true;
            // Load before inject: InjectToolDataIntoHardware reads mToolData and has no null
            // check.
            LoadToolDataForDisplay();
            InjectToolDataIntoHardware();
        }

        private void OnPowerStripIsEnergizedChanged(bool isEnergized)
        {
            PowerStripIsActive = isEnergized;
        }

        public void Dispose()
        {
            mLockerHAL.DoorStatusUpdated -= OnDoorStatusUpdated;
            mLockerHAL.PowerStripIsEnergizedChanged -= OnPowerStripIsEnergizedChanged;
            DisposeBattery();
        }

        private void OnDoorStatusUpdated(DoorStatusData status)
        {
            if(status != null)
            {
                // The mock's report is the single source for these flags, so the UI reflects only
                // what the mock accepted.
                DoorIsOpen = !status.IsClosed;
                Locked = status.IsLocked;
                // The energized flag follows UnlockingInProcess, which is what allows the door to
                // open while still locked.
                LockEnergized = status.UnlockingInProcess;
                ThreadHelper.RefreshCommandCanExecute();                
            }
        }

        private bool mUnlockedWithKey = false;
        public bool UnlockedWithKey
        {
            get => mUnlockedWithKey;
            set
            {
                mUnlockedWithKey = value;
                OnPropertyChanged(nameof(UnlockedWithKey));
            }
        }

        /// <summary>
        /// Injects tags first so a scan triggered by closing reads the current tag set. The lock
        /// state reported is true unless NoLockAtDoorCloseError or UnlockedWithKey is set, in which
        /// case the door closes but reads as unlocked.
        /// </summary>
        private void CloseDoorCommandExecute()
        {
            InjectToolDataIntoHardware();
            mLockerHAL.TestDoorStatusInterface(new DoorStatusData(LockEnergized, !NoLockAtDoorCloseError && !UnlockedWithKey, true));
        }

        private bool CloseDoorCommandCanExecute()
        {
            // Blocked while tags are being edited so the edited set is committed before any
            // close-time scan.
            return DoorIsOpen && !ManuallyEditingTags;
        }

        private void OpenDoorCommandExecute()
        {
            // Keeps the current lock and energized values and only changes the closed flag to
            // false.
            var status = new DoorStatusData(LockEnergized, Locked, false);
            Log.Write(status.LogInfo());
            mLockerHAL.TestDoorStatusInterface(status);
            // Reloads from the database so the table shows what is at the location now that the
            // door is open.
            LoadToolDataForDisplay();
        }
        private bool SpontaneousRelockCommandCanExecute()
        {
            // A relock only makes sense when the lock is open and not being actively driven.
            return !Locked && !LockEnergized;
        }
        private void SpontaneousRelockCommandExecute()
        {
            // Forces locked true while keeping the door's current open or closed position.
            var status = new DoorStatusData(LockEnergized, true, !DoorIsOpen);
            Log.Write(status.LogInfo());
            mLockerHAL.TestDoorStatusInterface(status);
        }

        private void LoadToolDataForDisplay()
        {
            List<TagEmulatorDataDisplay> tools;
            using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();
                // Tools without a tag are skipped since they cannot be read by RFID.
                tools = new ToolDisplayGetter(conn, mInfo.UserDefinedFieldCache).FilterByLocationId(mInfo.DeviceLocation.Id, false).Where(t => t.ToolInfo.Tag != null)
                    .Select(t => new TagEmulatorDataDisplay(t)).ToList();
            }
            // The database read runs on the calling thread. Only the collection swap goes to the
            // UI thread, and it replaces the whole collection instead of editing it in place.
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() => ToolData = new ObservableCollectionRange<TagEmulatorDataDisplay>(tools));
        }
        private void InjectToolDataIntoHardware()
        {
            // Rows marked absent are left out, as are rows without a tag. With three tagged rows,
            // one absent, and the diagnostic option on, the mock receives three tags.
            var tags = mToolData.Where(td => !td.IsAbsent && td.Tag != null).Select(td => td.Tag).ToList();
            if (IncludeDiagnosticTag)
            {
                var tag = mInfo.DeviceParameters.RfidDiagnosticTag;
                if(tag != null)
                {
                    tags.Add(tag);
                }
                else
                {
                    // Used when the device parameters give no diagnostic tag, so the read set
                    // still contains one.
                    tags.Add("D1A6");
                }
            }
            mLockerHAL.InjectTagReadData(new RfidReadSet(tags));
        }
        private bool OpenDoorCommandCanExecute()
        {
            // Opening needs the door shut, no editing in progress, and a lock that is open,
            // overridden by key, or energized. For example, Locked true, LockEnergized false and
            // UnlockedWithKey false disables it.
            return !DoorIsOpen && !ManuallyEditingTags && (!Locked || UnlockedWithKey || LockEnergized);
        }
        private void ManualTagChangeCommandExecute()
        {
            // Toggles: entering edit mode reloads the rows from the database, and leaving it
            // pushes the edited rows to the mock as the next read set.
            ManuallyEditingTags = !ManuallyEditingTags;
            if (ManuallyEditingTags)
            {
                LoadToolDataForDisplay();
            }
            else
            {
                InjectToolDataIntoHardware();
            }
        }
        private bool ManualTagChangeCommandCanExecute()
        {
            // Only allowed with the door shut, which matches the close step that injects the
            // edited tags.
            return !DoorIsOpen;
        }

        private ConditionCodes mSelectedInitResult;
        public ConditionCodes SelectedInitResult
        {
            get => mSelectedInitResult;
            set
            {
                if (mSelectedInitResult != value)
                {
                    mSelectedInitResult = value;
                    OnPropertyChanged(nameof(SelectedInitResult));
                    // Sent to the mock only on an actual change, after the UI notification.
                    mLockerHAL.SetInitializeResult(value);
                }
            }
        }


        /*********  BATTERY STATUS SECTION BELOW *********/
        public bool AC_PluggedIn 
        {
            get => mAC_PluggedIn;
            set
            {
                mAC_PluggedIn = value;
                // Passes false so only the AC flag is applied to each battery, with no charge
                // change, before the status is sent.
                UpdateBatteryStatus(false);
                SendBatteryStatus();
                OnPropertyChanged(nameof(AC_PluggedIn));
            }
        }
        private bool mGenerateBatteryUpdates;
        public bool GenerateBatteryUpdates
        {
            get => mGenerateBatteryUpdates;
            set
            {
                if (mGenerateBatteryUpdates != value)
                {
                    mGenerateBatteryUpdates = value;
                    if (value)
                    {
                        SendBatteryStatus();
                        // Null-conditional because the timer does not exist before
                        // InitBatteryCollections or after DisposeBattery.
                        mBatteryStatusTimer?.Start();
                    }
                    else
                    {
                        mBatteryStatusTimer?.Stop();
                    }
                    OnPropertyChanged(nameof(GenerateBatteryUpdates));
                }
            }
        }
        public ObservableCollectionRange<BatterySimulatorVM> Batteries { get; private set; }
        public BatterySimulatorVM UpsBattery { get; set; }
        public IEnumerable<BatteryControlConfig> RechargeableHardwareConfigValues => Enum.GetValues(typeof(BatteryControlConfig)).Cast<BatteryControlConfig>();
        private BatteryControlConfig mRechargeableHardwareConfig;
        public BatteryControlConfig RechargeableHardwareConfig
        {
            get => mRechargeableHardwareConfig;
            set
            {
                mRechargeableHardwareConfig = value;
                // Both flags come from the chosen configuration. They are not set on their own.
                HasUpsBattery = mRechargeableHardwareConfig.HasUPS();
                HasExternalBatteries = mRechargeableHardwareConfig.HasExternalBatteries();
                OnPropertyChanged(nameof(RechargeableHardwareConfig));
            }
        }
        private bool mHasUpsBattery;
        public bool HasUpsBattery
        {
            get => mHasUpsBattery;
            set
            {
                mHasUpsBattery = value;
                OnPropertyChanged(nameof(HasUpsBattery));
            }
        }
        private bool mHasExternalBatteries;
        public bool HasExternalBatteries
        {
            get => mHasExternalBatteries;
            set
            {
                mHasExternalBatteries = value;
                OnPropertyChanged(nameof(HasExternalBatteries));
            }
        }

        /// <summary>
        /// 15000 ms, so with updates enabled each battery's charge moves one step every 15 seconds.
        /// </summary>
        private readonly int BATTERY_STATUS_TIMER_PERIOD_MSECS = 15000;
        private PeriodicTimer mBatteryStatusTimer;
        private bool mAC_PluggedIn = true;

        private void InitBatteryCollections()
        {
            List<WcfBattery> batteries;
            using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();
                batteries = new BatteryDb(conn).GetListOfAll();
            }
            // The first stored battery flagged as UPS is used. If there is none, a generated
            // slot-1 UPS battery stands in so UpsBattery is never null.
            var upsBattery = batteries.FirstOrDefault(b => b.UpsSlot) ?? GenerateDummyBattery(1, true);
            UpsBattery = new BatterySimulatorVM(mInfo, upsBattery, AC_PluggedIn);
            AddPropertyChangeHandler(UpsBattery, OnBatteryPropertyChanged);
            
            // Six external slots, numbered 1 to 6, all start Dead. Only the UPS battery gets the
            // insertion handler here.
            var batList = Enumerable.Range(0, 6).Select(i => new BatterySimulatorVM(mInfo, new WcfBattery {Slot = i + 1, UpsSlot = false, BatteryState = BatteryState.Dead }, true)).ToList();
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() => Batteries = new ObservableCollectionRange<BatterySimulatorVM>(batList));

            mBatteryStatusTimer = new PeriodicTimer(OnBatteryStatusTimerElapsed, BATTERY_STATUS_TIMER_PERIOD_MSECS);
            GenerateBatteryUpdates = HasUpsBattery || HasExternalBatteries;
        }

        private void DisposeBattery()
        {
            if(mBatteryStatusTimer != null)
            {
                mBatteryStatusTimer.Dispose();
                // Nulled so later GenerateBatteryUpdates changes skip the timer through their
                // null-conditional calls.
                mBatteryStatusTimer = null;
            }
            if(UpsBattery != null)
            {
                RemovePropertyChangeHandler(UpsBattery);
            }
            if(Batteries != null)
            {
                foreach (var battery in Batteries)
                {
                    RemovePropertyChangeHandler(battery);
                }
            }
        }

        private void OnBatteryPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only insertion changes trigger an immediate send. Other battery property changes
            // wait for the timer.
            if(e.PropertyName == nameof(BatterySimulatorVM.IsInserted))
            {
                SendBatteryStatus();
            }
        }

        private void OnBatteryStatusTimerElapsed()
        {
            if (GenerateBatteryUpdates)
            {
                UpdateBatteryStatus(true);
                SendBatteryStatus();
            }
        }

        /// <summary>
        /// With passTime true, as from the timer, each battery also advances its charge. With
        /// false, each only learns the AC state.
        /// </summary>
        private void UpdateBatteryStatus(bool passTime)
        {
            UpsBattery.AcStatusChanged(AC_PluggedIn);
            if (passTime)
            {
                UpsBattery.UpdateChargeLevel();
            }
            foreach (var battery in Batteries)
            {
                battery.AcStatusChanged(AC_PluggedIn);
                if (passTime)
                {
                    battery.UpdateChargeLevel();
                } 
            }
        }

        private string GenerateDummyBatterySerialNumber(int slot, bool isUps)
        {
            // Device serial, then U for UPS or B for a battery, then the slot as six zero-padded
            // digits: serial ABC, UPS slot 1 gives ABCU000001.
            return $"{mInfo.Device.SerialNumber}{(isUps ? "U" : "B")}{slot:D6}";
        }

        private WcfBattery GenerateDummyBattery(int slot, bool isUps)
        {
            return new WcfBattery
            {
                SerialNumber = GenerateDummyBatterySerialNumber(slot, isUps),
                ChargeLevel = 5000,
                ChargeCapacity = 5000,
                BatteryState = BatteryState.Dead,
                LastUpdatedTime = DateTime.UtcNow,
                ManufacturingDate = new DateTime(1999, 12, 31),
                LocationId = mInfo.DeviceLocation.Id,
                Slot = slot,
                UpsSlot = isUps,
                TemperatureDegF = 85
            };
        }

        private void SendBatteryStatus()
        {
            var status = new BatteryControlStatus(
                Batteries.Select(b => b.Battery).ToList(),
                UpsBattery.Battery,
                AC_PluggedIn,
                RechargeableHardwareConfig);
            var now = DateTime.UtcNow;
            // All valid batteries share one timestamp so a single send looks like one reading.
            foreach (var battery in status.ValidBatteryStatuses)
            {
                battery.LastUpdatedTime = now;
            }

            // Only a status with no validation problems reaches the mock. Otherwise the invalid
            // details are logged and nothing is sent.
            if (BatteryControlStatusValidator.Validate(new BatteryControlStatus(status), out var invalidBatteryInfo).Count == 0)
            {
                //This would normally run up the BatteryStatusUpdated() call chain to the server. Instead we'll call HAL directly
                mLockerHAL.TestBatteryStatusUpdated(new BatteryControlStatus(status));
            }
            else
            {
                Log.Write(Log.Type.Error, invalidBatteryInfo);
            }
        }


    }
}

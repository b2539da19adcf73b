/*
 * Simulates the toolbox hardware for a desktop simulator UI by driving a ToolboxHALMock through
 * bindable properties and commands. Opening a drawer reports an open state to the mock and loads
 * that drawer's tools from the detection monitor into ToolData, where the user can mark tools as
 * absent, wrong or partial, or swap their reported tags. Closing the drawer turns ToolData into
 * one detection summary and a close-state change, and sends both to the mock. Separately, a set of
 * simulated batteries is loaded from the database or generated, advanced by a periodic timer, and
 * sent to the mock as a validated battery status. Training-mode flags follow operating-mode and
 * training-step events from the event manager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

using Common;
using Common.Timers;

using Microsoft.Practices.Composite.Presentation.Events;

using ToolControlDatabase;
using ToolControlDatabase.Update;

using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.ToolBox;

using ToolControlGUI;
using ToolControlGUI.Shared;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// View model for the simulator window; the mock HAL it wraps is shared with the rest of the
    /// device, so the setters below that forward values change the mock's live behavior.
    /// </summary>
    public class HALSimulatorVM : NotifyPropertyChangedBase
    {
        /// <summary>
        /// -1 means no drawer is open; any value of 0 or more is treated as an open drawer number.
        /// </summary>
        private int mOpenDrawerNumber = -1;
        private bool mGoodDrawerScan = true;
        private bool mFullDrawerScan = true;
        private bool mEnableTagDisplay = true;
        /// <summary>
        /// Backing list for the tools of the open drawer; it is null from the moment a drawer opens
        /// until the detection cache has been loaded, and stays null if no DetectionMonitor is set.
        /// </summary>
        private ObservableCollectionRange<ToolDetectDataDisplay> mToolData;
        private readonly ToolboxHALMock mToolboxHAL;
        private bool mDrawerIsOpen;
        private bool mIsTrainingMode;
        private DrawerSignatureCollectionModes mTrainingModeStep;
        private bool mTagExchangeReady;
        /// <summary>
        /// First tool picked for a tag swap; it stays non-null only between the first and second
        /// ExchangeTagCommand clicks.
        /// </summary>
        private ToolDetectDataDisplay mTagExchangeSource;
        private ToolboxHALMockLockBehaviors mLockSimulatorBehavior;
        private bool mGenerateFastBootErrorOnSleepWake;
        private readonly IDeviceInfo mInfo;

        public ICommand OpenDrawerCommand { get; private set; }
        public ICommand CloseDrawerCommand { get; private set; }
        public ICommand UpdateChargerStatusCommand { get; private set; }
        public ICommand ExchangeTagCommand { get; private set; }

        public ICommand SetAllToolsPartialCommand { get; private set; }
        public ICommand SetAllToolsIssuedCommand { get; private set; }
        public ICommand SetAllToolsWrongCommand { get; private set; }

        public ObservableCollectionRange<int> Drawers { get; private set; }

        public ObservableCollectionRange<ToolDetectDataDisplay> ToolData
        {
            get { return mToolData; }
            private set { mToolData = value; OnPropertyChanged("ToolData"); }
        }

        public int OpenDrawerNumber
        {
            get { return mOpenDrawerNumber; }
            // DrawerIsOpen is derived here, so it must never be set on its own to disagree with
            // the number: 3 makes it true, and -1 makes it false.
            set { mOpenDrawerNumber = value; DrawerIsOpen = value >= 0; OnPropertyChanged("OpenDrawerNumber"); }
        }

        public bool DrawerIsOpen
        {
            get { return mDrawerIsOpen; }
            set { mDrawerIsOpen = value; OnPropertyChanged("DrawerIsOpen"); }
        }

        public bool GoodDrawerScan
        {
            get { return mGoodDrawerScan; }
            set { mGoodDrawerScan = value; OnPropertyChanged("GoodDrawerScan"); }
        }

        public bool FullDrawerScan
        {
            get { return mFullDrawerScan; }
            set { mFullDrawerScan = value; OnPropertyChanged("FullDrawerScan"); }
        }

        public bool IsTrainingMode
        {
            get { return mIsTrainingMode; }
            set { mIsTrainingMode = value; OnPropertyChanged("IsTrainingMode"); }
        }

        public DrawerSignatureCollectionModes TrainingModeStep
        {
            get { return mTrainingModeStep; }
            set { mTrainingModeStep = value; OnPropertyChanged("TrainingModeStep"); }
        }

        public bool EnableTagDisplay
        {
            get { return mEnableTagDisplay; }
            set { mEnableTagDisplay = value; OnPropertyChanged("EnableTagDisplay"); }
        }

        public bool TagExchangeReady
        {
            get { return mTagExchangeReady; }
            set { mTagExchangeReady = value; OnPropertyChanged("TagExchangeReady"); }
        }

        public ToolDetectDataDisplay TagExchangeSource
        {
            get { return mTagExchangeSource; }
            set { mTagExchangeSource = value; OnPropertyChanged("TagExchangeSource"); }
        }

        public ToolboxHALMockLockBehaviors LockSimulatorBehavior
        {
            get { return mLockSimulatorBehavior; }
            set
            {
                // The change check keeps the constructor, which copies the mock's current behavior
                // into this property, from writing the same value back to the mock.
                if (mLockSimulatorBehavior != value)
                {
                    mLockSimulatorBehavior = value;
                    OnPropertyChanged("LockSimulatorBehavior");
                    mToolboxHAL.LockBehavior = value;
                }
            }
        }

        public bool GenerateFastBootErrorOnSleepWake
        {
            get { return mGenerateFastBootErrorOnSleepWake; }
            set
            {
                if (mGenerateFastBootErrorOnSleepWake != value)
                {
                    mGenerateFastBootErrorOnSleepWake = value;
                    OnPropertyChanged("GenerateFastBootErrorOnSleepWake");
                    mToolboxHAL.GenerateFastBootErrorOnWake = value;
                }
            }
        }

        public IEnumerable<ToolboxHALMockLockBehaviors> ToolboxHALMockLockBehaviorsValues
        {
            // Lists every enum value so the UI can offer each lock behavior as a choice.
            get { return Enum.GetValues(typeof(ToolboxHALMockLockBehaviors)).Cast<ToolboxHALMockLockBehaviors>(); }
        }

        /// <summary>
        /// Optional source of per-drawer tool data; when it is null, opening a drawer leaves
        /// ToolData null, and closing sends a summary with no signatures or tags.
        /// </summary>
        public ToolDetectionMonitor DetectionMonitor { get; set; }

        public HALSimulatorVM(ToolboxHALMock toolboxHAL, IDeviceInfo info)
        {
            mInfo = info;
            mToolboxHAL = toolboxHAL;
            mToolboxHAL.BatteryResetStatusUpdated += OnBatteryResetStatusUpdated;

            // Start from the mock's behavior so the UI shows what the HAL is actually doing.
            LockSimulatorBehavior = mToolboxHAL.LockBehavior;

            // The command parameter is cast to int, so the UI must bind a drawer number; a null or
            // non-int parameter throws when the command executes.
            OpenDrawerCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.OpenDrawerCommand, HandlerType.NumberOfRetries) 
                                    { CanExecuteDelegate = x => OpenDrawerCommandCanExecute(), ExecuteDelegate = x => OpenDrawerCommandExecute((int)x) };
            
            CloseDrawerCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.CloseDrawerCommand, HandlerType.NumberOfRetries)
                                    { CanExecuteDelegate = x => CloseDrawerCommandCanExecute(), ExecuteDelegate = x => CloseDrawerCommandExecute() };

            ExchangeTagCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.ExchangeTagCommand, HandlerType.NumberOfRetries)
                                    { CanExecuteDelegate = x => true, ExecuteDelegate = x => ExchangeTagCommandExecute(x) };

            // The three set-all commands cast their parameter to bool, so each binding must pass a
            // boolean that says whether to set or clear the flag.
            SetAllToolsPartialCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.SetAllToolsPartialCommand, HandlerType.NumberOfRetries)
                                            { CanExecuteDelegate = x => true, ExecuteDelegate = x => SetAllToolsPartialCommandExecute((bool)x) };

            SetAllToolsIssuedCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.SetAllToolsIssuedCommand, HandlerType.NumberOfRetries)
                                           { CanExecuteDelegate = x => true, ExecuteDelegate = x => SetAllToolsIssuedCommandExecute((bool)x) };

            SetAllToolsWrongCommand = new AdvancedCommand(info.ErrorHandlerFactory, ConditionLocations.SetAllToolsWrongCommand, HandlerType.NumberOfRetries)
                                          { CanExecuteDelegate = x => true, ExecuteDelegate = x => SetAllToolsWrongCommandExecute((bool)x) };

            // The drawer list comes from the first camera calibration entry only, numbered from 1;
            // for example, 5 drawers gives 1, 2, 3, 4, 5.
            int numDrawers = mToolboxHAL.CameraCalibrationDataSet[0].NumToolboxDrawers;
                        
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() => Drawers = new ObservableCollectionRange<int>(Enumerable.Range(1, numDrawers).ToList()));

            InitConditions = new List<ConditionCodes>
            {
                ConditionCodes.None,
                ConditionCodes.FastBootError,
                ConditionCodes.MfcError,
                ConditionCodes.GpioInitializationError
            };

            // Order matters: the battery VMs, the Batteries list and the timer must exist before
            // the AC_PluggedIn and GenerateBatteryUpdates setters below run, because those setters
            // send status, and sending reads UpsBattery and Batteries and starts the timer.
            InitBatteryCollections();
            RechargeableHardwareConfig = BatteryControlConfig.ComponentHasUpsAndBatteries;
            GenerateBatteryUpdates = true;
            AC_PluggedIn = true;

            // Subscribed with a strong subscriber reference on a background thread, so these
            // handlers stay registered until Dispose unsubscribes them, and they raise property
            // changes off the UI thread.
            mInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Subscribe(OnChangeDeviceOperatingModeEvent, ThreadOption.BackgroundThread, true);
            mInfo.EventManager.GetEvent<Events.SimulatorDrawerTrainingInfoEvent>().Subscribe(OnDrawerSignatureCollectionModeEvent, ThreadOption.BackgroundThread, true);
        }

        private void OnBatteryResetStatusUpdated(bool inReset)
        {
            BatteryResetActive = inReset;
        }

        /// <summary>
        /// Undoes every subscription made in the constructor and stops the battery timer; without
        /// it, the mock and the event manager keep this instance alive and keep calling it.
        /// </summary>
        public void Dispose()
        {
            mToolboxHAL.BatteryResetStatusUpdated -= OnBatteryResetStatusUpdated;

            mInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Unsubscribe(OnChangeDeviceOperatingModeEvent);
            mInfo.EventManager.GetEvent<Events.SimulatorDrawerTrainingInfoEvent>().Unsubscribe(OnDrawerSignatureCollectionModeEvent);
            DisposeBattery();
        }

        private void OnChangeDeviceOperatingModeEvent(DeviceOperatingModes newMode)
        {
            // Any mode change restarts the training step at IdealImagesOnly, including a change
            // into training, so a new session always begins with ideal images.
            IsTrainingMode = newMode == DeviceOperatingModes.DrawerTraining;
            TrainingModeStep = DrawerSignatureCollectionModes.IdealImagesOnly;
        }

        private void OnDrawerSignatureCollectionModeEvent(DrawerSignatureCollectionModes newMode)
        {
            TrainingModeStep = newMode;
        }

        private bool OpenDrawerCommandCanExecute()
        {
            // A drawer may open only when none is already open, and only if a logged-in employee
            // is using a mock that supports setting the system mode, or if the lock simulation is
            // forced unlocked, which bypasses the login requirement.
            return !DrawerIsOpen && ((mInfo.IsEmployeeLoggedIn && mToolboxHAL.SupportsSetSystemMode) || (LockSimulatorBehavior == ToolboxHALMockLockBehaviors.ForceUnlocked));
        }

        private void OpenDrawerCommandExecute(int drawerNumber)
        {
            // Any half-finished tag swap, and the previous drawer's tools, are discarded before
            // the new drawer is reported as open.
            ClearTagSwapInfo();
            ToolData = null;
            OpenDrawerNumber = drawerNumber;

            // The opened drawer number is reported to the mock as an open state before the tool
            // cache is requested.
            mToolboxHAL.TestChangeDrawerStateStatus(new DrawerStateChangeData(mOpenDrawerNumber, true, true));

            if (DetectionMonitor != null)
            {
                // Tools that are wrong or absent sort first, because descending order puts true
                // before false; ties are then sorted by display name.
                var cache = DetectionMonitor.GetCacheRefreshForDrawer(drawerNumber, IsTrainingMode)
                                            .Select(c => new ToolDetectDataDisplay(c))
                                            .OrderByDescending(c => c.IsWrong || c.IsAbsent)
                                            .ThenBy(c => c.DisplayName)
                                            .ToList();

                // ToolData is bound to the UI, so it is replaced on the UI thread rather than
                // changed in place.
                ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() => ToolData = new ObservableCollectionRange<ToolDetectDataDisplay>(cache));
            }
        }

        private bool CloseDrawerCommandCanExecute()
        {
            return DrawerIsOpen;
        }

        private void CloseDrawerCommandExecute()
        {
            // The drawer number is captured before OpenDrawerNumber is reset to -1, because the
            // close event and the summary both still need it.
            int drawer = mOpenDrawerNumber;

            OpenDrawerNumber = -1;
            ClearTagSwapInfo();

            // A partial scan is simulated by delaying the close state by 2000 ms; a full scan
            // sends it with no delay.
            int delayMs = FullDrawerScan ? 0 : 2000; 

            // Full-resolution images are requested only in the IdealImagesOnly step of training;
            // every other case turns them off, so a setting left over from the last close never
            // carries over.
            if (IsTrainingMode && mTrainingModeStep == DrawerSignatureCollectionModes.IdealImagesOnly)
            {
                mToolboxHAL.SendFullResolutionImages = true;
            }
            else
            {
                mToolboxHAL.SendFullResolutionImages = false;
            }

            // Odd drawers report the close state before the detection summary, and even drawers
            // report it after; for example, drawer 3 closes first and then sends its summary,
            // while drawer 4 sends its summary first. Both orderings are exercised against the
            // mock.
            if (drawer %2 != 0)
            {
                mToolboxHAL.TestChangeDrawerStateStatus(new DrawerStateChangeData(drawer, false, GoodDrawerScan, delayMs));
            }
            
            ToolDetectionSummaryData detectionInfo = new ToolDetectionSummaryData(drawer);

            // A null ToolData, for example when no monitor is set, produces a summary with no
            // signatures or tags.
            foreach (var tdd in ToolData ?? Enumerable.Empty<ToolDetectDataDisplay>())
            {
                if (IsTrainingMode)
                {
                    detectionInfo.Signatures.AddRange(GetTrainingModeSignatureData(tdd));
                }
                else
                {
                    // A child pocket whose parent is present and flows its return to children is
                    // forced back to present; this changes the displayed child item itself, not
                    // only the summary being built.
                    if (tdd.ParentPocketID != -1)
                    {
                        var parent = ToolData.FirstOrDefault(p => p.mDetectData.Id == tdd.ParentPocketID);
                        if (parent != null && parent.FlowReturnToChildren)
                        {
                            if (!parent.IsAbsent)
                            {
                                tdd.IsAbsent = false;
                            }
                        }
                    }

                    detectionInfo.Signatures.AddRange(tdd.GetSignatureData());
                }

                // Tags are included only while tag display is enabled; tools that return no tag
                // data are skipped.
                if (EnableTagDisplay)
                {
                    var tagInfo = tdd.GetTagData(mIsTrainingMode);
                    if (tagInfo != null)
                    {
                        detectionInfo.TagData.Add(tagInfo);
                    }
                }
            }

            mToolboxHAL.TestToolDetectionSummary(detectionInfo);

            if (drawer % 2 == 0)
            {
                mToolboxHAL.TestChangeDrawerStateStatus(new DrawerStateChangeData(drawer, false, GoodDrawerScan, delayMs));
            }
        }

        /// <summary>
        /// Chooses the training signature shape for the current step: the ideal steps and
        /// StartingWith5pct pass true, OpenVisibleDrawer passes false, and OpenNotVisibleDrawer
        /// passes false only for pallets.
        /// </summary>
        private List<SignatureData> GetTrainingModeSignatureData(ToolDetectDataDisplay tdd)
        {
            switch (mTrainingModeStep)
            {
                case DrawerSignatureCollectionModes.IdealImagesOnly:
                case DrawerSignatureCollectionModes.StartingWith5pct:
                    return tdd.GetIdealTrainingSignature(true);

                case DrawerSignatureCollectionModes.OpenVisibleDrawer:
                    return tdd.GetIdealTrainingSignature(false);

                case DrawerSignatureCollectionModes.OpenNotVisibleDrawer:
                    bool open = !tdd.mDetectData.IsPallet;
                    return tdd.GetIdealTrainingSignature(open);
            }

            // Any step not handled above throws, so a new DrawerSignatureCollectionModes value
            // needs a case here before training can use it.
            throw new NotImplementedException(string.Format("TrainingModeIndex {0} not implemented", mTrainingModeStep));
        }

        /// <summary>
        /// Swaps tags in two clicks: the first click records the source tool, and the second swaps
        /// the reported color tag strings of the two tools and resets the swap state. A parameter
        /// that is not a tool is ignored, and clicking the same tool twice just clears the swap.
        /// </summary>
        private void ExchangeTagCommandExecute(object target)
        {
            var tdd = target as ToolDetectDataDisplay;

            if (tdd != null)
            {
                if (TagExchangeSource != null)
                {
                    var tag = mTagExchangeSource.ReportedColorTagString;
                    TagExchangeSource.ReportedColorTagString = tdd.ReportedColorTagString;
                    tdd.ReportedColorTagString = tag;

                    ClearTagSwapInfo();
                }
                else
                {
                    TagExchangeSource = tdd;
                    TagExchangeReady = true;
                }
            }
        }

        private void ClearTagSwapInfo()
        {
            TagExchangeSource = null;
            TagExchangeReady = false;
        }

        /// <summary>
        /// Each set-all command changes every tool in the open drawer and does nothing when
        /// ToolData is null.
        /// </summary>
        private void SetAllToolsPartialCommandExecute(bool value)
        {
            foreach (var item in ToolData ?? Enumerable.Empty<ToolDetectDataDisplay>())
            {
                item.IsPartial = value;
            }
        }

        private void SetAllToolsWrongCommandExecute(bool value)
        {
            foreach (var item in ToolData ?? Enumerable.Empty<ToolDetectDataDisplay>())
            {
                item.IsWrong = value;
            }
        }

        /// <summary>
        /// Issued is simulated by marking each tool absent; passing false marks each tool present
        /// again.
        /// </summary>
        private void SetAllToolsIssuedCommandExecute(bool value)
        {
            foreach (var item in ToolData ?? Enumerable.Empty<ToolDetectDataDisplay>())
            {
                item.IsAbsent = value;
            }
        }

        #region Battery Initialization Test Results

        /// <summary>
        /// Initialization results offered to the user; picking one forwards it to the mock through
        /// SelectedInitResult.
        /// </summary>
        public List<ConditionCodes> InitConditions { get; private set; }

        private ConditionCodes mSelectedInitResult;
        public ConditionCodes SelectedInitResult 
        {
            get { return mSelectedInitResult; } 
            set 
            {
                if (mSelectedInitResult != value)
                {
                    mSelectedInitResult = value;
                    OnPropertyChanged("SelectedInitResult");

                    // Forwarded only when the value changes, so the mock's initialize result
                    // follows the user's last distinct selection.
                    mToolboxHAL.SetInitializeResult(value);
                }
            }
        }
        #endregion

        #region Battery Monitoring

        private bool mBatteryResetActive;
        /// <summary>
        /// Set from the mock's reset notification, so it may be raised on whatever thread the mock
        /// uses.
        /// </summary>
        public bool BatteryResetActive { get { return mBatteryResetActive; } set { mBatteryResetActive = value; OnPropertyChanged("BatteryResetActive"); } }

        private bool mAC_PluggedIn = true;
        public bool AC_PluggedIn
        {
            get { return mAC_PluggedIn; }
            set
            {
                mAC_PluggedIn = value;
                // Toggling AC only tells each battery about the new AC state, with no charge
                // change, and then sends status at once; because this setter has no change check,
                // assigning the same value still sends a status.
                UpdateBatteryStatus(false);
                SendBatteryStatus();
                OnPropertyChanged("AC_PluggedIn");
            }
        }

        private bool mGenerateBatteryUpdates;
        public bool GenerateBatteryUpdates
        {
            get { return mGenerateBatteryUpdates; }
            set
            {
                if (mGenerateBatteryUpdates != value)
                {
                    mGenerateBatteryUpdates = value;

                    // Turning updates on sends one status at once instead of waiting up to 15 s
                    // for the first timer tick; the null-conditional calls cover the case where
                    // the timer has not been created yet.
                    if (value == true)
                    {
                        SendBatteryStatus();
                        mBatteryStatusTimer?.Start();
                    }
                    else
                    {
                        mBatteryStatusTimer?.Stop();
                    }

                    OnPropertyChanged("GenerateBatteryUpdates");
                }
            }
        }

        public ObservableCollectionRange<BatterySimulatorVM> Batteries { get; private set; }
        public BatterySimulatorVM UpsBattery { get; set; }

        private PeriodicTimer mBatteryStatusTimer;
        /// <summary>
        /// 15 * 1000 = 15000 ms between simulated battery status updates.
        /// </summary>
        private readonly int BATTERY_STATUS_TIMER_PERIOD_MSECS = 15 * 1000;

        /// <summary>
        /// Distinct drops repeated entries that Enum.GetValues returns when enum names share the
        /// same underlying value.
        /// </summary>
        public IEnumerable<BatteryControlConfig> RechargeableHardwareConfigValues { get { return Enum.GetValues(typeof(BatteryControlConfig)).Cast<BatteryControlConfig>().Distinct(); } }

        private BatteryControlConfig mRechargeableHardwareConfig;
        public BatteryControlConfig RechargeableHardwareConfig 
        {
            get { return mRechargeableHardwareConfig; } 
            set
            {
                mRechargeableHardwareConfig = value;
                // The UPS and external-battery flags are always recomputed from the chosen
                // configuration, so they cannot drift from it.
                HasUpsBattery = mRechargeableHardwareConfig.HasUPS();
                HasExternalBatteries = mRechargeableHardwareConfig.HasExternalBatteries();
                OnPropertyChanged("RechargeableHardwareConfig");
            }
        }

        private bool mHasUpsBattery;
        public bool HasUpsBattery
        {
            get { return mHasUpsBattery; }
            set { mHasUpsBattery = value; OnPropertyChanged("HasUpsBattery"); }
        }

        private bool mHasExternalBatteries;
        public bool HasExternalBatteries
        {
            get { return mHasExternalBatteries; }
            set { mHasExternalBatteries = value; OnPropertyChanged("HasExternalBatteries"); }
        }

        /// <summary>
        /// Reads every battery from the database; the first battery in a UPS slot becomes the UPS
        /// battery, and each of bays 1 to 6 takes the first non-UPS battery with that slot number.
        /// Any gap is filled with a generated battery, so there are always one UPS VM and six bay
        /// VMs.
        /// </summary>
        private void InitBatteryCollections()
        {
            List<WcfBattery> dbBatts;
            using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
            {
                conn.Open();

                BatteryDb bdb = new BatteryDb(conn);
                dbBatts = bdb.GetListOfAll();
            }

            var upsBatt = dbBatts.FirstOrDefault(b => b.UpsSlot) ?? GenerateDummyBattery(1, true);
            UpsBattery = new BatterySimulatorVM(mInfo, upsBatt, AC_PluggedIn);
            // Each battery VM is watched so that inserting, removing or faulting a battery sends a
            // fresh status right away.
            AddPropertyChangeHandler(UpsBattery, BatteryPropertyChanged);

            const int BATTERY_BAY_COUNT = 6;

            var batteries = Enumerable.Range(1, BATTERY_BAY_COUNT)
                                        .Select(targetSlot => dbBatts.FirstOrDefault(b => b.UpsSlot == false && b.Slot == targetSlot) ?? 
                                                              GenerateDummyBattery(targetSlot, false))
                                        .Select(batt => new BatterySimulatorVM(mInfo, batt, AC_PluggedIn))
                                        .ToList();

            batteries.ForEach(battSim => AddPropertyChangeHandler(battSim, BatteryPropertyChanged));

            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() => Batteries = new ObservableCollectionRange<BatterySimulatorVM>(batteries));
            mBatteryStatusTimer = new PeriodicTimer(OnBatteryStatusTimerElapsed, BATTERY_STATUS_TIMER_PERIOD_MSECS);

            // HasUpsBattery and HasExternalBatteries are still false here, because
            // RechargeableHardwareConfig is first set after this method returns; the constructor
            // then sets GenerateBatteryUpdates itself.
            GenerateBatteryUpdates = HasUpsBattery || HasExternalBatteries;
        }

        /// <summary>
        /// Stops and releases the timer first so that no tick can run while the battery handlers
        /// are being detached.
        /// </summary>
        private void DisposeBattery()
        {
            if (mBatteryStatusTimer != null)
            {
                mBatteryStatusTimer.Stop();
                mBatteryStatusTimer.Dispose();
                mBatteryStatusTimer = null;
            }

            if (UpsBattery != null)
            {
                RemovePropertyChangeHandler(UpsBattery);
            }

            if (Batteries != null)
            {
                foreach (BatterySimulatorVM battSim in Batteries)
                {
                    RemovePropertyChangeHandler(battSim);
                }
            }
        }

        /// <summary>
        /// The flag is checked again on each tick because the timer may still fire once around the
        /// moment updates are switched off.
        /// </summary>
        private void OnBatteryStatusTimerElapsed()
        {
            if (GenerateBatteryUpdates)
            {
                UpdateBatteryStatus(true);
                SendBatteryStatus();
            }
        }

        /// <summary>
        /// With passTime true, each battery also advances its charge level by one timer period;
        /// with false, only the AC state is propagated.
        /// </summary>
        private void UpdateBatteryStatus(bool passTime)
        {
            UpsBattery.AcStatusChanged(AC_PluggedIn);
            if (passTime)
            {
                UpsBattery.UpdateChargeLevel();
            }

            foreach (BatterySimulatorVM battSim in Batteries)
            {
                battSim.AcStatusChanged(AC_PluggedIn);
                if (passTime)
                {
                    battSim.UpdateChargeLevel();
                }
            }
        }

        private void BatteryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other battery property changes wait for the next timer tick instead of sending
            // status at once.
            if (e.PropertyName == "IsInserted" || e.PropertyName == "IsError")
            {
                SendBatteryStatus();
            }
        }

        private string GenerateDummyBatterySerialNumber(int slot, bool isUps)
        {
            // The serial is the device serial, then "U" for the UPS or "B" for a bay, then the
            // slot padded to six digits; for example, bay 3 becomes the device serial followed by
            // "B000003".
            return string.Format("{0}{1}{2:D6}", mInfo.Device.SerialNumber, isUps ? "U" : "B", slot);
        }

        private WcfBattery GenerateDummyBattery(int slot, bool isUps)
        {
            // Charge level and charge capacity are both set to this value.
            const int HALF_CHARGED = 5000;

            return new WcfBattery
            {
                SerialNumber = GenerateDummyBatterySerialNumber(slot, isUps),
                ChargeLevel = HALF_CHARGED,
                ChargeCapacity = HALF_CHARGED,
                BatteryState = BatteryState.IssueFree,
                LastUpdatedTime = DateTime.UtcNow,
                ManufacturingDate = new DateTime(1999, 12, 31),  // emulate a battery with a default manufacturing date
                LocationId = mInfo.DeviceLocation.Id,
                Slot = slot,
                UpsSlot = isUps,
                TemperatureDegF = 85.0
            };
        }

        private void SendBatteryStatus()
        {
            // Built from the current battery VMs each time, so the status always reflects the
            // latest inserted, error and charge values.
            var baseBatts = Batteries.Select(b => b.Battery).ToList();

            var batteriesStatus = new BatteryControlStatus(baseBatts, UpsBattery.Battery, AC_PluggedIn, RechargeableHardwareConfig);

            DateTime now = DateTime.UtcNow;
            // Only valid battery entries are stamped with a single shared time, so every battery
            // in one status reports the same update time.
            foreach (var battery in batteriesStatus.ValidBatteryStatuses)
            {
                battery.LastUpdatedTime = now;
            }

            // The mock receives a separate copy, so later edits made through the battery VMs
            // cannot change a status that has already been sent.
            var deepCopy = new BatteryControlStatus(batteriesStatus);   // deep copy of the status before handing it to the HAL

            string errorMsg;
            var errors = BatteryControlStatusValidator.Validate(deepCopy, out errorMsg);
            // A status that fails validation is logged and never reaches the mock, so the HAL only
            // ever receives valid battery statuses.
            if (errors.Count == 0)
            {
                mToolboxHAL.TestBatteryStatusUpdated(deepCopy);
            }
            else
            {
                Log.Write(Log.Type.Error, errorMsg);
            }
        }

        #endregion
    }
}

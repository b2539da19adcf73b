/*
 * Drives a toolbox's hardware for the rest of the application: it builds a real or simulated
 * hardware layer, runs its initializer, connects hardware events to the application's event
 * manager, and disconnects them again on shutdown. Initialize must complete before LogIn, LogOut
 * and SecureHardware, which call into HardwareLayer. Re-initializing first shuts down the existing
 * layer and only builds a new one from the shutdown callback. The operating mode, received through
 * an event subscription, decides login blocking, spontaneous lock handling, optical tool detection
 * and the drawer-open tool overlay. A one-shot watchdog resets the battery status interface when
 * reports stop, and logout can pass through a warning screen and a tool detection finalize step
 * before the caller is told the result.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows;
using Common;
using Common.Timers;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Toolbox.UserControls;
using ToolControlDevice.Login;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.FileManagement;
using ToolControlGUI.Tools;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using WcfRoi=ToolControlSystem.Wcf.WcfRoi;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolboxHardware : NotifyPropertyChangedBase, IMainHwInterface
    {
        private Action<ConditionInfo> mInitCallback;
        private DeviceOperatingModes mCurrentOperatingMode;
        private ToolboxHalSimulatorWindow mHwSimulatorWindow;
        /// <summary>
        /// One slot per drawer, filled by OnToolDetectionSummaryEvent at index Drawer-1, so drawers
        /// 1 to 14 fit and a slot stays null until its drawer reports.
        /// </summary>
        private readonly ToolDetectionSummaryData[] mLastToolDetectionData=new ToolDetectionSummaryData[14];
        private readonly bool mTestMode;
        private WcfRoiGetter mRoiGetter;
        private OneShotTimer mBatteryStatusWatchdog;
        private ToolDetectionMonitor mToolDetector;
        /// <summary>
        /// Each get returns a new delegate, and each call of that delegate builds and launches a
        /// fresh menu view model bound to this instance.
        /// </summary>
        public Action TroubleshootingMenuProvider
        {
            get
            {
                return () => new ToolboxTroubleshootingMenuVM(Info, this).Launch();
            }
        }
        
        public Action SystemChangesMenuProvider
        {
            get
            {
                return () =>new ToolboxSystemChangesMenuVM(Info,this).Launch();
            }
        }
        /// <summary>
        /// Reads only the first calibration entry; yields "unavailable" when the layer, the set or
        /// its chip config is null, or when the set is empty.
        /// </summary>
        public string CameraTargetIntensity
        {
            get
            {
                string val=null;
                if (HardwareLayer?.CameraCalibrationDataSet?.Count > 0)
                {
                    val =
                        HardwareLayer.CameraCalibrationDataSet[0].CameraChipConfig?.TargetIntensity.ToString();
                }
                return val??"unavailable";
            }
        }
        public bool IsSimulator { get; }
        public IDeviceInfo Info { get; private set; }
        public WcfDeviceParameters DeviceParameters { get; private set; }
        public bool SupportsLogin { get; private set; }
        /// <summary>
        /// Fixed at true whatever the initialization outcome, unlike SupportsLogin, which
        /// RefreshSupportsLogin computes.
        /// </summary>
        public bool SupportsLogout {get{return true;}}
        public IToolboxHAL HardwareLayer { get; private set; }
        public string HwInfo
        {
            get { return HardwareLayer?.HwInfo; }
        }
        /// <summary>
        /// Set at the start of LogOut and cleared only in OnToolDetectorSessionFinalized, which
        /// every logout path, including a cancelled warning screen, ends in.
        /// </summary>
        public bool LogOutPending {get; private set;}
        /// <summary>
        /// Starts as UndefinedError so LogIn refuses to unlock until an initializer reports OK;
        /// Initialize resets it to the same value before each run.
        /// </summary>
        public ConditionInfo InitializeResult { get; private set; } =
            new ConditionInfo(ConditionCodes.UndefinedError, ConditionLocations.ToolboxHardware_InitializeResult);

        /// <summary>
        /// 70 s is the normal window in which a battery status report must arrive; 120 s is the
        /// wait before retrying after a failed interface reset.
        /// </summary>
        private int BATTERY_STATUS_WATCHDOG_STD_TIMEOUT_MSEC = 70 * 1000;
        private int BATTERY_STATUS_WATCHDOG_RESET_TIMEOUT_MSEC = 120 * 1000;

        public ToolDetectionSummaryData[] LastToolDetectionData
        {
            get
            {
                return mLastToolDetectionData;
            }
        }
        /// <summary>
        /// The mode subscription is made here, not in Initialize, so mode changes are tracked
        /// before hardware exists; only Shutdown removes it. Test mode skips the simulator window
        /// and the initializer overlay.
        /// </summary>
        public ToolboxHardware(IDeviceInfo info, WcfDeviceParameters deviceParameters,
            bool simulateHardware=false, bool testMode=false)
        {
            IsSimulator=simulateHardware;
            Info = info;
            DeviceParameters = deviceParameters;
            mTestMode=testMode;
            Info.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>()
                .Subscribe(OnChangeDeviceOperatingModeEvent, true);
        }
        /// <summary>
        /// Publishes a login scan route request only when the blocking state flips: a non-blocking
        /// to blocking change publishes true, blocking to non-blocking publishes false, and a
        /// change between two modes with the same blocking state only records the new mode.
        /// Repeating the current mode only logs.
        /// </summary>
        private void OnChangeDeviceOperatingModeEvent(DeviceOperatingModes newMode)
        {
            Log.Write("Changing DeviceOperatingModes to "+newMode);
            if(mCurrentOperatingMode!=newMode)
            {
                if(mCurrentOperatingMode.BlockLoginRequests())
                {
                    if(!newMode.BlockLoginRequests())
                    {
                        Info.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>()
                            .Publish(new LogInScanRouteRequest(false,"special mode block","ToolboxHardware",null));
                    }
                }
                else
                {
                    if(newMode.BlockLoginRequests())
                    {
                        Info.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>()
                            .Publish(new LogInScanRouteRequest(true,"special mode block","ToolboxHardware",null));
                    }
                }
                mCurrentOperatingMode=newMode;
            }
        }
        /// <summary>
        /// Without a layer or battery interface, which includes any call before Initialize, the
        /// callback gets HardwareUnavailable at once; otherwise the result arrives asynchronously
        /// through OnSetBatteryEjectModeResult.
        /// </summary>
        public void SetBatteryEjectMode(bool isEjectMode, Action<ConditionCodes> resultCallback)
        {
            IBatteryStatusProvider provider = HardwareLayer?.BatteryStatusInterface;
            if (provider == null)
            {
                resultCallback?.Invoke(ConditionCodes.HardwareUnavailable);
                return;
            }

            provider.SetBatteryEjectMode(isEjectMode, t => OnSetBatteryEjectModeResult(t, resultCallback));
        }
        /// <summary>
        /// Success maps to OK and every other command result to HardwareFailure; a null callback is
        /// ignored.
        /// </summary>
        private void OnSetBatteryEjectModeResult(CommandResults result, Action<ConditionCodes> resultCallback)
        {
            if (result == CommandResults.Success)
            {
                if (resultCallback != null)
                    resultCallback(ConditionCodes.OK);
            }
            else
            {
                if (resultCallback != null)
                    resultCallback(ConditionCodes.HardwareFailure);
            }
        }
        public void Initialize(Action<ConditionInfo> callback)
        {
            // Stored until OnInitializeComplete invokes it once and clears it; a second Initialize
            // before completion replaces the earlier callback.
            mInitCallback=callback;
            InitializeResult = new ConditionInfo(ConditionCodes.UndefinedError,ConditionLocations.ToolboxHardware_InitializeResult);
            if(HardwareLayer!=null)
            {
                Log.Write("Disposing HardwareLayer to re-initialize");
                // The old layer is shut down without removing power and not as an emergency, and
                // the new layer is built only from the shutdown callback.
                DisposeHardwareLayer(false,false,OnHardwareLayerDisposedPriorToInit);
                return;
            }
            InitializeHardwareLayer();
        }
        /// <summary>
        /// The shutdown result is ignored, so initialization continues even when shutting down the
        /// old layer failed.
        /// </summary>
        private void OnHardwareLayerDisposedPriorToInit(CommandResults result)
        {
            InitializeHardwareLayer();
        }
        private void InitializeHardwareLayer()
        {
            if(IsSimulator)
            {
                // In non-test mode the mock is also shown in a simulator window created on the UI
                // thread; OnInitializeComplete later passes the tool detector to that window when
                // it exists.
                HardwareLayer = new ToolControlDevice.Hardware.ToolBox.ToolboxHALMock(Info.Device.SerialNumber,!mTestMode);
                if(!mTestMode)
                {
                    ThreadHelper.LaunchOnUIThreadWithDisplayHandler(ConditionLocations.ToolboxHardware_Initialize,Info,()=>
                    {
                        mHwSimulatorWindow=new UserControls.ToolboxHalSimulatorWindow(
                            (ToolControlDevice.Hardware.ToolBox.ToolboxHALMock) HardwareLayer,Info);
                        mHwSimulatorWindow.Show();
                    });
                }
            }
            else
            {
                HardwareLayer=new HwAbstractionLayer();
            }

            // The initializer is built from the device parameters and configuration; test mode
            // starts it directly, otherwise it runs through an overlay view model showing the
            // Initializing text, and both routes end in OnInitializeComplete.
            IHardwareInitializer initializer = HardwareLayer.GetInitializer(DeviceParameters,Info.DeviceConfig);
            if(mTestMode)
            {
                initializer.Start(OnInitializeComplete);
            }
            else
            {
                new OverlayControls.HardwareInitializerOverlayVM(initializer,
                    OnInitializeComplete, GUIStrings.Initializing, Info.Device.SerialNumber,Info).Launch();
            }
        }
        private void RefreshSupportsLogin(bool successfulInit)
        {
            // Login needs a successful initialization plus the camera set, drawer state, tool
            // detection and lock status interfaces and set-system-mode support; any one missing
            // disables it.
            if(!successfulInit||HardwareLayer.CameraSetInterface==null||HardwareLayer.DrawerStateChangeProvider==null
                ||HardwareLayer.ToolDetectEventProvider==null||HardwareLayer.LockStatusInterface==null||
                !HardwareLayer.SupportsSetSystemMode)
            {
                SupportsLogin=false;
            }
            else
            {
                SupportsLogin=true;
            }
        }
        /// <summary>
        /// StartupIndeterminateState still enables set-system-mode but skips the calibration file
        /// refresh and, because RefreshSupportsLogin only receives true for OK, leaves login
        /// unsupported. Handlers are attached for whichever interfaces exist even when
        /// initialization failed. A ToolControlException passes its own condition to the callback,
        /// any other exception becomes SystemError, and handlers attached before the throw stay
        /// attached.
        /// </summary>
        private void OnInitializeComplete(ConditionInfo result)
        {
            try
            {
                InitializeResult=result;
                Log.Write("Toolbox hardware initialized: "+result.DevInfo());
                if(result.Condition==ConditionCodes.OK||result.Condition==ConditionCodes.StartupIndeterminateState)
                {
                    HardwareLayer.SupportsSetSystemMode=true;
                    if (result.Condition == ConditionCodes.OK)
                    {
                        RefreshCalDataToFileIfNeeded();
                    }
                }
                else
                {
                    HardwareLayer.SupportsSetSystemMode=false;
                }
                if(HardwareLayer.BatteryStatusInterface!=null)
                {
                    // The watchdog exists only when the interface supports a battery system reset;
                    // otherwise reports are still forwarded, but mBatteryStatusWatchdog stays null
                    // and nothing watches for silence.
                    if (HardwareLayer.BatteryStatusInterface.SupportsBatterySystemReset)
                    {

                        mBatteryStatusWatchdog = new OneShotTimer(OnBatteryStatusWatchdogElapsed, BATTERY_STATUS_WATCHDOG_STD_TIMEOUT_MSEC);
                        mBatteryStatusWatchdog.Start(BATTERY_STATUS_WATCHDOG_STD_TIMEOUT_MSEC);
                    }

                    HardwareLayer.BatteryStatusInterface.BatteryStatusUpdated+=OnHardwareBatteryStatusUpdated;
                }
                if(HardwareLayer.ToolDetectEventProvider!=null)
                {
                    // Calls Count() on CameraSetInterface, so this step relies on the camera set
                    // being present whenever a tool detection provider is; a null set throws and
                    // the outer catch reports SystemError.
                    mToolDetector = new ToolDetectionMonitor(Info,HardwareLayer.CameraSetInterface.Count(),HardwareLayer.DrawerStateChangeProvider);
                    HardwareLayer.ToolDetectEventProvider.ToolDetectionSummaryEvent+=OnToolDetectionSummaryEvent;
                    if(IsSimulator)
                    {
                        mHwSimulatorWindow?.InjectToolDetectMonitor(mToolDetector);
                    }
                }
                if(HardwareLayer.DrawerStateChangeProvider!=null)
                {
                    // A drawer opening shows the user's tool overlay, and the processing-complete
                    // subscription shows it again once detection finishes for a drawer that is
                    // still open.
                    HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent+=ShowUserTheirIssuedToolsOnDrawerOpen;
                    Info.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>()
                        .Subscribe(OnToolDetectionDataProcessingComplete, true);
                }
                if(HardwareLayer.LockStatusInterface!=null)
                {
                    HardwareLayer.LockStatusInterface.UnexpectedIsLockedStatusChange+=OnUnexpectedLockStatusEvent;
                }
                // Computed after all handlers are attached, and the init callback is cleared after
                // use so a late duplicate completion cannot call it twice.
                RefreshSupportsLogin(result.Condition==ConditionCodes.OK);
                mInitCallback?.Invoke(result);
                mInitCallback=null;
            }
            catch(ToolControlException tce)
            {
                mInitCallback?.Invoke(tce.Condition);
                mInitCallback=null;
            }
            catch(Exception ex)
            {
                Log.Write(ex);
                mInitCallback?.Invoke(new ConditionInfo(ConditionCodes.SystemError,ConditionLocations.ToolboxHardware_OnInitializeComplete));
                mInitCallback=null;
            }
        }
        /// <summary>
        /// The handler is detached before the reset so it can never be attached twice;
        /// OnHardwareBatteryStatusResetResult reattaches it to whatever interface the layer holds
        /// after the reset. Exceptions are only logged, which leaves the watchdog stopped until
        /// Initialize runs again.
        /// </summary>
        private void OnBatteryStatusWatchdogElapsed()
        {
            Log.Write(Log.Type.UNEXPECTED_COMPLICATION, "Battery status watchdog timer elapsed without status report.  Resetting battery interface");
            try
            {
                if (HardwareLayer.BatteryStatusInterface != null)
                    HardwareLayer.BatteryStatusInterface.BatteryStatusUpdated -= OnHardwareBatteryStatusUpdated;

                HardwareLayer.ResetBatteryStatusInterface(OnHardwareBatteryStatusResetResult);
                
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
        /// <summary>
        /// A failed reset rearms the same timer for 120 s, whose expiry attempts another reset; a
        /// successful one restarts the normal 70 s window and reattaches the handler. If the reset
        /// succeeds but the interface is null, the timer is not restarted and battery monitoring
        /// stops.
        /// </summary>
        private void OnHardwareBatteryStatusResetResult(ConditionInfo result)
        {
            if (result.Condition != ConditionCodes.OK)
            {
                Log.Write(Log.Type.UNEXPECTED_COMPLICATION, string.Format("Failed to reset battery status interface, will try again in {0} msec", BATTERY_STATUS_WATCHDOG_RESET_TIMEOUT_MSEC));
                mBatteryStatusWatchdog.Start(BATTERY_STATUS_WATCHDOG_RESET_TIMEOUT_MSEC);
            }
            else
            {
                if (HardwareLayer.BatteryStatusInterface != null)
                {
                    mBatteryStatusWatchdog.Start(BATTERY_STATUS_WATCHDOG_STD_TIMEOUT_MSEC);
                    HardwareLayer.BatteryStatusInterface.BatteryStatusUpdated += OnHardwareBatteryStatusUpdated;
                }
            }
        }
        /// <summary>
        /// On real hardware that has calibration data, rewrites the local calibration file when it
        /// is missing, unreadable or holds another serial number, then requests a transfer of that
        /// file type. Every failure is only logged, so initialization goes on.
        /// </summary>
        private void RefreshCalDataToFileIfNeeded()
        {
            if(!IsSimulator)
            {
                if(HardwareLayer.CameraCalibrationDataSet!=null)
                {
                    bool refreshFile=false;
                    try
                    {
                        CameraCalibrationSet calSet=CameraCalibrationSet.LoadFromFile(Info.Device.SerialNumber);
                        if(calSet==null||calSet.SerialNumber!=Info.Device.SerialNumber)
                        {
                            refreshFile=true;
                        }
                    }
                    catch(Exception ex)
                    {
                        Log.Write(ex);
                        refreshFile=true;
                    }
                    if(refreshFile)
                    {
                        try
                        {
                            new CameraCalibrationSet(Info.Device.SerialNumber,Info.DeviceLocation.Name,
                                HardwareLayer.CameraCalibrationDataSet).WriteToFile();
                            new FileTransferGuiRequester(new WcfFileTransferRequest()
                            {
                                Type=FileTypes.CameraClibrationSetFile
                            },-1).ManageUpdate(new LogInfo(Info.DbConnectionString),Info.EventManager,false);
                        }
                        catch(Exception ex)
                        {
                            Log.Write(ex);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only modes that process spontaneous lock events act, and of those events only an unlock
        /// publishes SpontaneousUnlockedEvent; a spontaneous lock, or any event in other modes, is
        /// only logged.
        /// </summary>
        private void OnUnexpectedLockStatusEvent(bool isLocked)
        {
            if(mCurrentOperatingMode.ProcessSpontaneousLockEvents())
            {
                Log.Write(string.Format("Got spontaneous lock status event.  isLocked = {0}.",isLocked));
                
                if(!isLocked)
                {
                    Info.EventManager.GetEvent<Events.SpontaneousUnlockedEvent>().Publish(new object());
                }
            }
            else
            {
                Log.Write(string.Format("Got spontaneous lock status event during {0}.  isLocked = {1}.",mCurrentOperatingMode,isLocked));
            }
        }
        /// <summary>
        /// Any failure of the first attempt is retried once through the error handler obtained for
        /// this location, on the assumption logged below that a pocket sync conflict caused it.
        /// </summary>
        private void ShowUserTheirIssuedToolsOnDrawerOpen(DrawerStateChangeData drawerChangeData)
        {
            try
            {
                ShowUserTheirIssuedToolsOnDrawerOpenInner(drawerChangeData);
            }
            catch(Exception ex)
            {
                Log.Write(Log.Type.UNEXPECTED_COMPLICATION,"Initial attempt threw exception.  Assuming pocket sync conflict and retrying");
                Info.ErrorHandlerFactory.Get(()=> ShowUserTheirIssuedToolsOnDrawerOpenInner(drawerChangeData),ConditionLocations.ToolboxHardware_ShowUserTheirIssuedToolsOnDrawerOpen).Invoke();
            }
        }
        /// <summary>
        /// Builds the overlay list in this order: tools issued to the current employee in the
        /// drawer, pockets the detector still has unconfirmed, tools of undefined status for the
        /// current employee that are not issued, then such tools belonging to other employees. For
        /// example, 2 issued, 1 unconfirmed pocket, 1 own undefined and 0 foreign gives 4 listed
        /// tools and two buttons, an Issued button showing 2 and a Confirm button showing 2.
        /// </summary>
        private void ShowUserTheirIssuedToolsOnDrawerOpenInner(DrawerStateChangeData drawerChangeData)
        {
            if(mCurrentOperatingMode.ShowUserIssuedToolPictureOnDrawerOpen() && drawerChangeData.IsOpen)
            {
                List<WcfRoi> issuedTools;
                List<IGenericUserFunction> buttons = new List<IGenericUserFunction>();
                bool otherButtonsAdded=false;
                // Each drawer event opens its own connection; the cached ROI getter is rebound to
                // it rather than rebuilt.
                using(DbConnection dbConn=DalFactory.GetDbConnection(Info.DbConnectionString))
                {
                    dbConn.Open();
                    if(mRoiGetter==null)
                    {
                        mRoiGetter=new WcfRoiGetter(dbConn);
                    }
                    else
                    {
                        mRoiGetter.RefreshDbConnection(dbConn);
                    }
                    // Relies on Info.CurrentEmployee being set whenever a drawer opens in a mode
                    // that shows this overlay.
                    issuedTools=mRoiGetter.FilterByIssuedEmployeeIdAndDrawer(drawerChangeData.DrawerNumber,Info.CurrentEmployee.Id);
                    if(issuedTools.Count>0)
                    {
                        // The Issued button's action is empty; it only shows the count.
                        buttons.Add(new GenericUserCommandVM(string.Format("🔧 {0}",issuedTools.Count),
                            ToolControlSystem.LocalizedText.GUIStrings.Issued,
                            (System.Windows.Media.Brush) Application.Current.FindResource("StdWarningBrush"),()=>{}
                            ,Info));
                    }
                    List<WcfRoi> currentEmployeeVerifiedExistingNotIssued=mRoiGetter.FilterBy_UndefinedStatusForEmployee_NotIssued_Drawer(drawerChangeData.DrawerNumber,
                        Info.CurrentEmployee.Id);
                    List<WcfRoi> unverifiedExistingNotIssuedNotForCurrentEmployee
                        =mRoiGetter.FilterBy_UndefinedStatusNotForEmployee_NotIssued_Drawer(drawerChangeData.DrawerNumber,Info.CurrentEmployee.Id);
                    // Captured now, so the Confirm action uses the state at the time the overlay
                    // was built, not at the time it is pressed.
                    bool existingStatusesCurrentUser=currentEmployeeVerifiedExistingNotIssued.Count>0;
                    // Uses mToolDetector without a null check, relying on it having been created
                    // at initialization along with the drawer handler.
                    List<int> unconfirmedPocketIdsForDrawer = mToolDetector.GetListOfActiveUnconfirmedPocketIdsForDrawer(drawerChangeData.DrawerNumber,false);
                    foreach(int id in unconfirmedPocketIdsForDrawer)
                    {
                        issuedTools.Add(mRoiGetter.GetByPocketId(id));
                    }
                    issuedTools.AddRange(currentEmployeeVerifiedExistingNotIssued);
                    if(unconfirmedPocketIdsForDrawer.Count>0
                        ||currentEmployeeVerifiedExistingNotIssued.Count>0)
                    {
                        otherButtonsAdded=true;
                        buttons.Add(new GenericUserCommandVM(string.Format("❇️ {0}",unconfirmedPocketIdsForDrawer.Count
                            +currentEmployeeVerifiedExistingNotIssued.Count),ToolControlSystem.LocalizedText.GUIStrings.Confirm,
                            (System.Windows.Media.Brush) Application.Current.FindResource("StdNeedsVerifyBrush"),()=>mToolDetector.ConfirmToolsForDrawer(drawerChangeData.DrawerNumber,existingStatusesCurrentUser,false)
                            ,Info));
                    }
                    if(unverifiedExistingNotIssuedNotForCurrentEmployee.Count>0)
                    {
                        issuedTools.AddRange(unverifiedExistingNotIssuedNotForCurrentEmployee);
                        otherButtonsAdded=true;
                        buttons.Add(new GenericUserCommandVM(string.Format("👥❇️ {0}",unverifiedExistingNotIssuedNotForCurrentEmployee.Count),ToolControlSystem.LocalizedText.GUIStrings.Confirm,
                            (System.Windows.Media.Brush) Application.Current.FindResource("StdNeedsVerifyBrush"),()=>mToolDetector.ConfirmToolsForDrawer(drawerChangeData.DrawerNumber,true,true)
                            ,Info));
                    }
                }
                
                // In Audit mode the overlay appears only when a Confirm button was added, so a
                // drawer holding only issued tools shows nothing; other modes show it whenever the
                // list is non-empty.
                if(issuedTools.Count>0&&((mCurrentOperatingMode!=DeviceOperatingModes.Audit)||otherButtonsAdded))
                {
                    // The wrapper is built and not kept, and it is handed the drawer state
                    // provider this overlay depends on.
                    new ToolboxOverlayEventWrapper(new ToolLocatorVM(Info, issuedTools,
                        drawerChangeData.DrawerNumber, Info.Device.SerialNumber, string.Format("{0} {1}", GUIStrings.DrawerAbbrev, drawerChangeData.DrawerNumber),
                        false, true,null,buttons),
                        Info, HardwareLayer.DrawerStateChangeProvider,null,true);
                }
            }
        }
        /// <summary>
        /// Ignores processing that follows a drawer close; otherwise it rebuilds the overlay only
        /// if the drawer that was processed is still the open one, so newly detected tools appear
        /// without reopening it.
        /// </summary>
        private void OnToolDetectionDataProcessingComplete(ToolDetectionMonitor.ToolBoxDrawerProcessingCompleteEventData data)
        {
            try
            {
                if(!data.IsPostDrawerClose)
                {
                    DrawerStateChangeData drawerChangeData=HardwareLayer.DrawerStateChangeProvider.DrawerStateStatus;
                    if(drawerChangeData.IsOpen&&drawerChangeData.DrawerNumber==data.Drawer)
                    {
                        ShowUserTheirIssuedToolsOnDrawerOpen(new DrawerStateChangeData(data.Drawer,true,true,0));
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Write(ex);
            }
        }
        /// <summary>
        /// Subscribers receive the summary before it is stored, so during the publish
        /// LastToolDetectionData still holds the drawer's previous summary. A drawer number outside
        /// 1 to 14 throws on the array write after publishing. Only modes that perform optical tool
        /// detection pass data on to the monitor.
        /// </summary>
        private void OnToolDetectionSummaryEvent(ToolDetectionSummaryData toolDetectionData)
        {
            Info.EventManager.GetEvent<Events.ToolDetectionDataAvailableEvent>().Publish(toolDetectionData);
            mLastToolDetectionData[toolDetectionData.Drawer-1]=toolDetectionData;
            if(mCurrentOperatingMode.PerformOpticalToolDetection()&&mToolDetector!=null)
            {
                mToolDetector.ProcessToolDetectionSummary(toolDetectionData);
            }
        }
        /// <summary>
        /// Stops the watchdog and removes every handler OnInitializeComplete attached before
        /// shutting the layer down, and closes any simulator window on the UI thread. With
        /// removePower the configured battery control shutdown delay is used, or 0 when unset;
        /// otherwise 0. HardwareLayer must already exist and is not cleared, so a later Initialize
        /// shuts it down again before rebuilding.
        /// </summary>
        private void DisposeHardwareLayer(bool removePower, bool emergencyShutdown, Action<CommandResults> callback)
        {
            if (mBatteryStatusWatchdog != null)
            {
                mBatteryStatusWatchdog.Stop();
                mBatteryStatusWatchdog.Dispose();
                mBatteryStatusWatchdog = null;
            }
            if(HardwareLayer.BatteryStatusInterface!=null)
            {
                HardwareLayer.BatteryStatusInterface.BatteryStatusUpdated-=OnHardwareBatteryStatusUpdated;
            }
            if(HardwareLayer.DrawerStateChangeProvider!=null)
            {
                HardwareLayer.DrawerStateChangeProvider.DrawerStateChangedEvent-=ShowUserTheirIssuedToolsOnDrawerOpen;
                Info.EventManager.GetEvent<Events.ToolDetectionDataProcessingCompleteEvent>()
                    .Unsubscribe(OnToolDetectionDataProcessingComplete);
            }
            if(HardwareLayer.ToolDetectEventProvider!=null)
            {
                HardwareLayer.ToolDetectEventProvider.ToolDetectionSummaryEvent-=OnToolDetectionSummaryEvent;
            }
            if(HardwareLayer.LockStatusInterface!=null)
            {
                HardwareLayer.LockStatusInterface.UnexpectedIsLockedStatusChange-=OnUnexpectedLockStatusEvent;
            }
            if(mToolDetector!=null)
            {
                mToolDetector.Dispose();
                mToolDetector=null;
            }
            if(mHwSimulatorWindow!=null)
            {
                ThreadHelper.LaunchOnUIThreadWithDisplayHandler(ConditionLocations.ToolboxHardware_DisposeHardwareLayer,Info,()=>
                {
                    mHwSimulatorWindow.Dispose();
                    mHwSimulatorWindow.Close();
                    mHwSimulatorWindow=null;
                });
            }
            HardwareLayer.Shutdown(removePower? DeviceParameters.ServiceParameters.DeviceBatteryControlShutdownDelaySeconds.GetValueOrDefault() : 0,emergencyShutdown, callback);
        }
        /// <summary>
        /// Also ends the operating mode subscription, so after this call mode changes are no longer
        /// tracked.
        /// </summary>
        public void Shutdown(bool removePower, bool emergencyShutdown, Action<CommandResults> callback)
        {
            Dispose(removePower,emergencyShutdown, callback);
        }
        private void Dispose(bool removePower, bool emergencyShutdown, Action<CommandResults> callback)
        {
            Info.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Unsubscribe(OnChangeDeviceOperatingModeEvent);
            DisposeHardwareLayer(removePower, emergencyShutdown, callback);
        }
        /// <summary>
        /// Every report restarts the 70 s window; when no watchdog exists the null-conditional
        /// calls do nothing and the report is only published.
        /// </summary>
        private void OnHardwareBatteryStatusUpdated(BatteryControlStatus newStatus)
        {
            mBatteryStatusWatchdog?.Stop();
            Info.EventManager.GetEvent<Events.BatteryStatusUpdatedEvent>().Publish(newStatus);
            mBatteryStatusWatchdog?.Start(BATTERY_STATUS_WATCHDOG_STD_TIMEOUT_MSEC);
        }
        /// <summary>
        /// Only an OK initialization unlocks through a managed system mode helper; any other stored
        /// result goes to HandleInitializeError on Info's hardware layer, not on this instance's
        /// layer.
        /// </summary>
        public void LogIn(Action<ConditionCodes> resultCallback)
        {
            if(InitializeResult.Condition==ConditionCodes.OK)
            {
                HardwareLayer.SetSystemModeManaged(new ToolBoxOpenHelper(Info, SystemModes.Unlocked, resultCallback));
            }
            else
            {
                Info.HardwareLayer.HandleInitializeError(InitializeResult,true,resultCallback);
            }
        }
        public void SwitchFromIdleToLowPower(Action<ConditionCodes> resultCallback)
        {
            // The helper is built and not kept; its completion forwards only the result code, and
            // resultCallback is invoked without a null check, so it must be non-null.
            new ToolboxLogoutHelper(HardwareLayer,Info,true,false,true,false,(x) => resultCallback.Invoke(x.Result));
        }
        
        /// <summary>
        /// The warning check runs only when not suppressed, the alert warning setting is not
        /// Disabled and the monitor is a DrawerStateMonitor. Each drawer with a bad scan, tools
        /// needing confirmation or an alerted tool adds one line listing those states; for example
        /// a drawer with a bad scan and an alerted tool contributes one line naming both. Any such
        /// line sends the decision to the warning screen; otherwise logout starts directly.
        /// </summary>
        public void LogOut(bool useLowPowerMode, bool wasLoggedInWithErrorState, object hardwareMonitor, Action<CommandResults,object> resultCallback,bool supressAlertWarning=false)
        {
            LogOutPending=true;
            if (!supressAlertWarning && Info.DeviceConfig.LogOutAlertWarning != ConditionState.Disabled)
            {
                List<string> issueDrawers = new List<string>();
                if (hardwareMonitor is DrawerStateMonitor monitor)
                {
                    foreach (DrawerStateDisplay drawer in monitor.DrawerStates)
                    {
                        var stateList = new List<string>();
                        if (!drawer.IsGoodScan) 
                            stateList.Add(GUIStrings.BadScan);

                        if (drawer.HasPendingVerifyOrConfirm || drawer.EmployeeHasNeedsVerifyOrConfirmTools) 
                            stateList.Add($"{GUIStrings.Confirm} {GUIStrings.Tools}");

                        if (drawer.EmployeeHasAlertedTool) 
                            stateList.Add($"{GUIStrings.Status}: {GUIStrings.Alert}");

                        if (stateList.Count>0)
                            issueDrawers.Add($"{GUIStrings.DrawerAbbrev} {drawer.Id}: {string.Join(", ", stateList)}");
                    }

                    if (issueDrawers.Count > 0)
                    {
                        new LogOutWarningVM(issueDrawers, monitor, HardwareLayer, Info, (bool x) =>
                            OnLogoutWarningScreenResult(x, useLowPowerMode, wasLoggedInWithErrorState, resultCallback)).Launch();
                        return;
                    }
                }
            }
            StartHardwareLogoutProcess(useLowPowerMode, wasLoggedInWithErrorState, resultCallback);
        }

        /// <summary>
        /// Cancelling reports LogInOutCancelled as an error through the finalize step, skipping
        /// both the hardware logout and tool detection finalization, while still clearing
        /// LogOutPending.
        /// </summary>
        private void OnLogoutWarningScreenResult(bool cancelLogout, bool useLowPowerMode, bool wasLoggedInWithErrorState, Action<CommandResults,object> resultCallback)
        {
            Info.ErrorHandlerFactory.Invoke(() => {
                if (cancelLogout)
                {
                    OnToolDetectorSessionFinalized(new ToolboxLogoutData(ConditionCodes.LogInOutCancelled, null), resultCallback);
                }
                else
                {
                    StartHardwareLogoutProcess(useLowPowerMode, wasLoggedInWithErrorState, resultCallback);
                }

            }, ConditionLocations.ToolboxHardware_OnLogoutWarningScreenResult);
        }

        private void StartHardwareLogoutProcess(bool useLowPowerMode, bool wasLoggedInWithErrorState, Action<CommandResults,object> resultCallback)
        {
            new ToolboxLogoutHelper(HardwareLayer,Info,useLowPowerMode,wasLoggedInWithErrorState,false,false,(x)=>OnLogoutHelperResult(x,resultCallback));
        }
        /// <summary>
        /// When a tool detector exists, its session detection is finalized before the caller hears
        /// the logout result; otherwise the result is reported at once.
        /// </summary>
        private void OnLogoutHelperResult(ToolboxLogoutData data,Action<CommandResults,object> finalCallback)
        {
            Info.ErrorHandlerFactory.Invoke(()=>
            {
                if(mToolDetector!=null)
                {
                    mToolDetector.StartFinalizeSessionToolDetection(()=>OnToolDetectorSessionFinalized(data,finalCallback));
                }
                else
                {
                    OnToolDetectorSessionFinalized(data,finalCallback);
                }
            },ConditionLocations.ToolboxHardware_OnLogoutHelperResult);
        }
        /// <summary>
        /// OK maps to Success and every other code to Error, and the logout data is passed along as
        /// the second argument in both cases.
        /// </summary>
        private void OnToolDetectorSessionFinalized(ToolboxLogoutData data, Action<CommandResults,object> finalCallback)
        {
            Info.ErrorHandlerFactory.Invoke(()=>{
                LogOutPending=false;
                if(data.Result==ConditionCodes.OK)
                {
                    finalCallback?.Invoke(CommandResults.Success,data);
                }
                else
                {
                    finalCallback?.Invoke(CommandResults.Error,data);
                }
            },ConditionLocations.ToolbboxHardware_OnToolDetectorSessionFinalized);
        }
        /// <summary>
        /// Unlike LogIn, this does not check InitializeResult and goes straight to the layer with a
        /// recovery helper.
        /// </summary>
        public void SecureHardware(Action<ConditionCodes> resultCallback)
        {
            HardwareLayer.SetSystemModeManaged(new ToolboxUnlockedRecoveryHelper(Info, resultCallback));
        }
    }
}

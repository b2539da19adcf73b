/*
 * Simulates a toolbox's hardware layer so the rest of the system can run without a physical
 * device. The constructor derives the camera count from the serial number. It then builds one
 * calibration entry and one mock command executor per camera. The class hands itself out as each
 * provider interface, and the Test* methods raise that interface's event on the thread pool. Mode
 * commands update a shared last-commanded mode, and a lock-behaviour override can force command
 * failures. A successful move from an unlocked mode to a locked or wake mode sends images for the
 * drawers opened while unlocked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using ToolControlGUI;
using ToolControlOperations;
using ToolControlDevice.Hardware.BatteryControlBoard;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.LockBoard;
using ToolControlDevice.Hardware.LockBoard_PI;
using ToolControlDevice.Hardware.LockStatus;
using ToolControlDevice.Hardware.Toolbox;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolBox
{
    /// <summary>
    /// Every provider property returns this same instance, so all the events and shared fields
    /// (last mode, opened drawers, lock behaviour) live in one object. The Test* methods are the
    /// entry points that inject simulated hardware activity.
    /// </summary>
    public class ToolboxHALMock : IToolboxHAL, IToolboxHalBatteryControlBoard, IHalLockBoard, IHalLockBoard_PI
                                  , IDrawerStateChangeEventProvider, IToolDetectionSummaryEventProvider, IDisposable
                                  , IStitchedImageSetProvider, IBatteryStatusProvider, ILockStatusProvider
                                  , IHardwareCommandExecuter
    {
        private readonly string mSerialNumber;
        private readonly bool mSimulateInitWithWait;
        /// <summary>
        /// Marked volatile because the reset task writes it on a background thread while
        /// BatteryStatusInterface may be read from any thread.
        /// </summary>
        private volatile bool mResettingBatterySystem = false;
        /// <summary>
        /// Changed only through the LockBehavior setter, which compares the new value with the last
        /// commanded mode and raises lock-status events.
        /// </summary>
        private ToolboxHALMockLockBehaviors mLockBehavior = ToolboxHALMockLockBehaviors.Normal;
        /// <summary>
        /// Ordered by camera id: element i is the executor for camera i + 1. Every element is a
        /// HardwareCommandProviderMock, which the fast-boot error loop relies on when it casts.
        /// </summary>
        private readonly List<IHardwarCommandExecutorWithErrorEvent> mCameraSetInterface;
        /// <summary>
        /// Element i holds the calibration for camera i + 1, whether it came from a file or was
        /// synthesized in the constructor.
        /// </summary>
        private readonly List<CameraCalibrationData> mCameraCalibrationDataSet;

        /// <summary>
        /// Holds the default ConditionCodes value until SetInitializeResult is called, and is read
        /// lazily by InitializeResult.
        /// </summary>
        private ConditionCodes mSelectedInitResult;

        public ToolboxHALMock(string serialNumber, bool simulateInitWithWait)
        {

            // The device info decoded from the serial number decides how many cameras and
            // executors are created.
            var tbType = SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber);
            var cameras = tbType.NumCameras;
            
            // Any camera count other than 4 or 6 ends construction with NotImplementedException,
            // before any calibration is loaded.
            if (cameras != 4 && cameras != 6)
            {
                throw new NotImplementedException("only 4 & 6 cameras implemented");
            }
            // Four cameras selects the drawer table whose offset arrays have four entries, and six
            // cameras selects the one with six entries. The offset count therefore matches the
            // camera count.
            var isBlack = tbType.NumCameras == 4;

            mSimulateInitWithWait = simulateInitWithWait;
            mSerialNumber = serialNumber;
            // Calibration stored for this serial number takes precedence; when it is found, none
            // of the synthesized values below are used.
            CameraCalibrationSet calDataSet = CameraCalibrationSet.LoadFromFile(mSerialNumber);
            if (calDataSet != null)
            {
                mCameraCalibrationDataSet = calDataSet.CalData.ToList();
            }
            else
            {
                
                mCameraCalibrationDataSet = new List<CameraCalibrationData>();
                // The drawer table is built once, so every synthesized camera entry refers to the
                // same array instance.
                var drawerCalData = isBlack ? GetBlack36inchBoxCalData() : GetYellow54inchCodysOfficeBoxCalData();
                // With 6 cameras this adds six entries with CameraId 1 to 6, each reporting 6
                // system cameras and 8 drawers and sharing one drawer table.
                for (int i = 0; i < cameras; ++i)
                {
                    var calData = new CameraCalibrationData()
                                  {
                                      CameraId = i + 1, NumSystemCameras = cameras,
                                       NumToolboxDrawers = drawerCalData.Length,
                                       DrawerCalData = drawerCalData, ImagesToSend = ImageStorageOptions.BestImages, CameraChipConfig = GetDefaultCameraChipConfig(),
                                       // Not sure if this is truly self consistent but doesn't seem to be used at this time.  Probably only guessing that it is even relevant for measurement
                                       CutInsTop = new int[14],
                                       CutInsBottom = new int[14]
                                   };
                    // Each camera gets its own chip config object, because
                    // GetDefaultCameraChipConfig returns a new instance per call.
                    mCameraCalibrationDataSet.Add(calData);

                }
            }


            // Calibration entries are matched to cameras by position, so the loaded or synthesized
            // list must hold one entry per camera in id order.
            mCameraSetInterface = new List<IHardwarCommandExecutorWithErrorEvent>();
            for (int i = 0; i < cameras; ++i)
            {
                // The mock receives the 1-based camera id and that camera's calibration entry.
                var hwCmdUtil = new HardwareCommandProviderMock(i+1, mCameraCalibrationDataSet[i]);
                mCameraSetInterface.Add(hwCmdUtil);
            }
            
            // Logs whichever calibration set ended up in use, file-loaded or synthesized.
            Log.Write(CameraCalibrationData.LogInfo(CameraCalibrationDataSet));
        }

        /// <summary>
        /// Has no setter and is not assigned in the constructor, so it keeps the int default of 0.
        /// </summary>
        public int DeviceId { get; }

        /// <summary>
        /// Fixed sensor window and gain settings, used only for synthesized calibration.
        /// </summary>
        private CameraCalibrationData.CameraChipConfigData GetDefaultCameraChipConfig()
        {
            return new CameraCalibrationData.CameraChipConfigData()
                   {

                       ColumnSize = 1280, ColumnStart = 0x2a0, RowSize = 288, RowStart = 0x372, Green1Gain = 90,
                       BlueGain = 90, RedGain =  90, Green2Gain = 90, ShutterWidth = 160, TargetIntensity = 128
                   };
        }

        /// <summary>
        /// Describes eight drawers at positions 1, 2, 3, 4, 6, 8, 10 and 13. Each drawer has six
        /// offsets, one per camera, and fiducial spacing shrinks as the position number grows.
        /// </summary>
        private CameraCalibrationData.DrawerCalibrationData[] GetYellow54inchCodysOfficeBoxCalData()
        {
            return new[]
                   {
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 1, FidSpacingInPixels = 42.977f, Offsets = new[]{38, 1104, 2136, 3056, 3922, 4926}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 2, FidSpacingInPixels = 39.871f, Offsets = new[]{-8, 990, 1954, 2810, 3606, 4544}, CanvasWidth = 1152, Rcp =  new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 3, FidSpacingInPixels = 37.199f, Offsets = new[]{-48, 894, 1800, 2598, 3338, 4216}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 4, FidSpacingInPixels = 34.855f, Offsets = new[]{-72, 818, 1674, 2420, 3110, 3938}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 6, FidSpacingInPixels = 30.906f, Offsets = new[]{-136, 670, 1442, 2104, 2708, 3450}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 8, FidSpacingInPixels = 27.777f, Offsets = new[]{-180, 560, 1264, 1858, 2394, 3068}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 10, FidSpacingInPixels = 25.246f, Offsets = new[]{-212, 472, 1122, 1662, 2142, 2764}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 13, FidSpacingInPixels = 22.438f, Offsets = new[]{-254, 370, 958, 1438, 1860, 2418}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },

                   };
        }
        
        /// <summary>
        /// Has the same eight drawer positions as the six-camera table, but with four offsets per
        /// drawer to match the four-camera layout.
        /// </summary>
        private CameraCalibrationData.DrawerCalibrationData[] GetBlack36inchBoxCalData()
        {
            // not 100% sure whether offsets or measured in this particular unit, they are interpolated in proportion to
            // other size metrics though, so just assume they are relevant
            // offsets and FidSpacing measured in an  amp truck 4 camera unit
            //  white marks as 0,0
            return new[]
                   {
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 1, FidSpacingInPixels = 42.922f, Offsets = new[]{2, 902, 1815, 2740}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 2, FidSpacingInPixels = 39.703f, Offsets = new[]{-25, 805, 1649, 2504}, CanvasWidth = 1152, Rcp =  new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 3, FidSpacingInPixels = 37.02f, Offsets = new[]{-53, 719, 1505, 2301}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 4, FidSpacingInPixels = 34.715f, Offsets = new[]{-73, 649, 1386, 2133}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 6, FidSpacingInPixels = 30.723f, Offsets = new[]{-108, 529, 1179, 1840}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 8, FidSpacingInPixels = 27.641f, Offsets = new[]{-137, 434, 1018, 1612}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 10, FidSpacingInPixels = 25.059f, Offsets = new[]{-160, 356, 884, 1422}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },
                       new CameraCalibrationData.DrawerCalibrationData()
                       {
                           DrawerPosition = 13, FidSpacingInPixels = 22.023f, Offsets = new[]{-189, 262, 724, 1196}, CanvasWidth = 1152, Rcp = new CameraCalibrationData.AffineTransform()
                       },

                   };
        }

        public string HwInfo { get; } = "Toolbox Emulator";
        /// <summary>
        /// Plain mocks built with the parameterless constructor and not tied to any camera
        /// calibration.
        /// </summary>
        public IHardwareCommandExecuter  CameraPowerControllerInterface { get; set; } = new HardwareCommandProviderMock();
        public IHardwareCommandExecuter SystemPowerControllerInterface { get; set; } = new HardwareCommandProviderMock();

        #region IToolboxHalBatteryControlBoard

        /// <summary>
        /// Returns null for the roughly five seconds a simulated battery reset runs, so callers see
        /// no battery provider until the reset clears the flag.
        /// </summary>
        public IBatteryStatusProvider BatteryStatusInterface
        {
            get => mResettingBatterySystem ? null : (IBatteryStatusProvider)this;
            // Every provider setter in this class throws, because each interface is served by this
            // instance itself.
            set => throw new NotSupportedException();
        }

        public event Action<BatteryControlStatus> BatteryStatusUpdated;
        public event Action<Boolean> BatteryResetStatusUpdated;

        /// <summary>
        /// Simulates a battery board report. When AC is absent and the active config has no usable
        /// battery, the application shuts down. A usable battery is one that is not Failed and has
        /// charge above 0. Example: UpsFallBack with a UPS-slot battery at charge 0 and a non-UPS
        /// battery at 50 finds no usable UPS battery and shuts down.
        /// </summary>
        public void TestBatteryStatusUpdated(BatteryControlStatus status)
        {
            // no battery, pull the plug (kiosk 13D)
            if (!status.AC_Present)
            {
                // Configs not listed here never trigger a shutdown and only raise the event.
                switch (status.Config)
                {
                    
                    case BatteryControlConfig.Normal:
                        PullThePlug();
                        break;
                    case BatteryControlConfig.UpsFallBack:
                        // Only batteries in the UPS slot count for this config.
                        if ( ! status.BatteryStatuses.Any(b => b.UpsSlot && b.BatteryState != BatteryState.Failed && b.ChargeLevel > 0))
                        {
                            PullThePlug();
                        }
                        break;
                    case BatteryControlConfig.AltFallBack:
                        // Only batteries outside the UPS slot count for this config.
                        if ( ! status.BatteryStatuses.Any(b => b.UpsSlot == false && b.BatteryState != BatteryState.Failed && b.ChargeLevel > 0))
                        {
                            PullThePlug();
                        }
                        break;
                    // Any slot counts here; the shutdown happens only if no battery at all is
                    // usable.
                    case BatteryControlConfig.Bist:
                       
                        // no battery
                        if (status.BatteryStatuses.Any(b => b.BatteryState != BatteryState.Failed && b.ChargeLevel > 0) == false)
                        {
                            PullThePlug();
                        }
                        break;
                }
            }
            
            // Queued on the thread pool after any shutdown request, so handlers never run on the
            // caller's thread. With AC present, raising this event is all the method does.
            Task.Run(()=>BatteryStatusUpdated?.Invoke(status));
        }

        /// <summary>
        /// Requests a clean application shutdown to mimic losing power.
        /// </summary>
        private void PullThePlug()
        {
            ThreadHelper.ShutdownApplication(cleanShutdown:true);
        }

        public bool SupportsBatterySystemReset  => true;

        /// <summary>
        /// Returns at once and runs the reset in the background. It raises
        /// BatteryResetStatusUpdated(true), hides the battery provider for five seconds, raises the
        /// event with false, and then reports Success through the callback. A null callback is
        /// allowed.
        /// </summary>
        public void ResetBatteryStatusInterface(Action<ConditionInfo> callback)
        {
            ThreadHelper.BackgroundTaskWithExceptionLoggingAsync( () =>
                                                   {
                                                       Log.Write("Got request to simulate battery reset");
                                                       mResettingBatterySystem = true;
                                                       BatteryResetStatusUpdated?.Invoke(true);
                                                       Thread.Sleep(5000);
                                                       Log.Write("Completed simulated battery reset");
                                                       mResettingBatterySystem = false;
                                                       BatteryResetStatusUpdated?.Invoke(false);
                                                       callback?.Invoke(new ConditionInfo(ConditionCodes.Success,
                                                                                          ConditionLocations.HelpKey_STOP));
                                                   });
        }

        #endregion

        #region IStitchedImageSetProvider

        public IStitchedImageSetProvider StitchedImageProvider
        {
            get => this;
            set => throw new NotSupportedException();
        }

        public event Action<IEnumerable<DrawerImageData>> ImageSetCompleted;

        /// <summary>
        /// Used both by test callers and by the relock path of SendSetSystemMode to deliver drawer
        /// images asynchronously.
        /// </summary>
        public void TestImageSetCompleted(IEnumerable<DrawerImageData> imageSet)
        {
            Task.Run(()=>ImageSetCompleted?.Invoke(imageSet));
        }

        #endregion

        #region IDrawerStateChangeEventProvider

        public IDrawerStateChangeEventProvider DrawerStateChangeProvider
        {
            get => this;
            set => throw new NotSupportedException();
        }

        public event Action<DrawerStateChangeData> DrawerStateChangedEvent;

        /// <summary>
        /// Starts as a default object and is replaced as a whole by each simulated change.
        /// </summary>
        public DrawerStateChangeData DrawerStateStatus { get; private set; } = new DrawerStateChangeData();

        /// <summary>
        /// Drawer numbers opened while the last commanded mode was unlocked, with no duplicates.
        /// The list is cleared when images are sent or when a lock succeeds.
        /// </summary>
        private readonly List<int> mOpenedDrawersThisSessionList = new List<int>();

        /// <summary>
        /// Starts locked and changes only when a mode command succeeds. Lock checks, image sending
        /// and the fast-boot error all read it.
        /// </summary>
        private SystemModes mLastCommandedMode = SystemModes.Lock;

        /// <summary>
        /// Simulates a drawer sensor report. Example: in an unlocked mode, opening drawer 3 twice
        /// records 3 once; opening it while in a locked mode records nothing, but the event still
        /// fires.
        /// </summary>
        public void TestChangeDrawerStateStatus(DrawerStateChangeData changeData)
        {
            Log.Write(changeData.LogInfo());
            
            // really all we need to do is detect the case where we opened a drawer and the unlock state has gone off.
            if (!mLastCommandedMode.IsLockedMode() && changeData.IsOpen && mOpenedDrawersThisSessionList.Contains(changeData.DrawerNumber) == false)
            {
                mOpenedDrawersThisSessionList.Add(changeData.DrawerNumber);
            }
            
            DrawerStateStatus = changeData;
            Task.Run(()=>DrawerStateChangedEvent?.Invoke(DrawerStateStatus));
        }
        #endregion

        #region IToolDetectionSummaryEventProvider

        public IToolDetectionSummaryEventProvider ToolDetectEventProvider
        {
            get => this;
            set => throw new NotSupportedException();
        }

        public event Action<ToolDetectionSummaryData> ToolDetectionSummaryEvent;

        /// <summary>
        /// Only forwards the data to subscribers on the thread pool; no state is changed.
        /// </summary>
        public void TestToolDetectionSummary(ToolDetectionSummaryData data)
        {
            Task.Run(()=>ToolDetectionSummaryEvent?.Invoke(data));
        }
        #endregion
        
        
        #region ILockStatusProvider

        /// <summary>
        /// Set to true when ForceUnlocked is applied while the last commanded mode is locked.
        /// Nothing in this class sets it back to false.
        /// </summary>
        public bool WasUnlockedAtStartupSticky  { get; set; } = false;

        public event Action<bool> UnexpectedIsLockedStatusChange;

        public ILockStatusProvider LockStatusInterface
        {
            get => this;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// When set, leaving CameraCaptureWakeUp makes every camera mock raise a ToolboxPowerReset
        /// error.
        /// </summary>
        public bool GenerateFastBootErrorOnWake { get; set; } = false;
        
        /// <summary>
        /// Only a real change of value acts. ForceLocked while in an unlocked mode reports an
        /// unexpected lock (true). ForceUnlocked while in a locked mode sets the sticky flag and
        /// reports an unexpected unlock (false). Other changes just store the value.
        /// </summary>
        public ToolboxHALMockLockBehaviors LockBehavior
        {
            get => mLockBehavior; 
            set
            {
                if (mLockBehavior != value)
                {
                    if (value == ToolboxHALMockLockBehaviors.ForceLocked && !mLastCommandedMode.IsLockedMode() )
                    {
                        Task.Run(()=>UnexpectedIsLockedStatusChange?.Invoke(true));
                    } else if (value ==  ToolboxHALMockLockBehaviors.ForceUnlocked && mLastCommandedMode.IsLockedMode())
                    {
                        this.WasUnlockedAtStartupSticky = true;
                        Task.Run(()=>UnexpectedIsLockedStatusChange?.Invoke(false));
                    }

                    mLockBehavior = value;
                }

            }
        }

        #endregion
        
        #region  IHardwareCommandExecuter

        /// <summary>
        /// Hands this instance to the helper, which drives the state change through it.
        /// </summary>
        public void SetSystemModeManaged(IDeviceChangeStateTransitionHelper helper)
        {
            helper.ChangeState(this);
        }

        /// <summary>
        /// Returns immediately; the command runs on the thread pool and the result arrives through
        /// the callback. Leaving CameraCaptureWakeUp takes about 2 s, and every other command takes
        /// about 10 ms.
        /// </summary>
        public void SendSetSystemMode(SystemModes newMode, Action<CommandResults> callback)
        {
            Task.Run(() =>
                     {
                         _ = SupportsSetSystemMode;
                         if (mLastCommandedMode == SystemModes.CameraCaptureWakeUp &&
                             newMode != SystemModes.CameraCaptureWakeUp)
                         {
                             Thread.Sleep(2000);              
                             // rough enough estimate of time required to get to next mode - since it would be disruptive to simulate precisely
                             // and expensive to measure
                         }
                         else
                         {
                             Thread.Sleep(10);                  
                             // not really necessary - just requires us to properly multithread other threads
                         }
                         CommandResults result = CommandResults.Success;
                         // A forced lock behaviour rejects any mode of the opposite kind with
                         // Error. A rejected command leaves the last commanded mode unchanged, so
                         // the next command is judged from the same starting mode.
                         switch (LockBehavior)
                         {
                             case ToolboxHALMockLockBehaviors.ForceLocked:
                                 if (!newMode.IsLockedMode())
                                 {
                                     result = CommandResults.Error;
                                 }
                                 break;
                             case ToolboxHALMockLockBehaviors.ForceUnlocked:
                                 if (newMode.IsLockedMode())
                                 {
                                     result = CommandResults.Error;
                                 }
                                break;
                             case ToolboxHALMockLockBehaviors.Normal:
                                 break;
                             default:
                                 // Reached only for enum values without a case here; the exception
                                 // stays inside the task and the callback is not called.
                                 throw new NotImplementedException($"{LockBehavior} not implemented");
                             
                         }
                         // The session's drawer images are sent only when a successful command
                         // leaves an unlocked mode for CameraCaptureWakeUp or a locked mode; this is
                         // computed before mLastCommandedMode is overwritten below, because
                         // afterwards the previous mode is lost.
                         bool unlockFreshFromPreviousClose =
                             !mLastCommandedMode.IsLockedMode() && (newMode == SystemModes.CameraCaptureWakeUp ||
                                                                       newMode.IsLockedMode()) &&
                             result == CommandResults.Success;

                         // if previously woken and handle opened, transition to a new mode (especially lock) should throw a fast boot hw error
                         if (mLastCommandedMode == SystemModes.CameraCaptureWakeUp && GenerateFastBootErrorOnWake &&
                             newMode != SystemModes.CameraCaptureWakeUp)
                         {
                             // Raised whether or not the command succeeded, because this check
                             // does not look at the result.
                             foreach (HardwareCommandProviderMock cameraSetInterface in mCameraSetInterface)
                             {
                                 cameraSetInterface.MockErrorEvent(new ConditionInfo(ConditionCodes.ToolboxPowerReset, ConditionLocations.SQ_AND_SONAR, cameraSetInterface.DeviceId.ToString()));
                             }

                         }

                         if (result == CommandResults.Success)
                         {
                             // Only successes advance the mode, which keeps the lock checks and
                             // image logic in step with what the simulated box accepted.
                             mLastCommandedMode = newMode;
                         }
                         // The caller gets the result before any image work, so images arrive at
                         // least a second after the callback.
                         callback?.Invoke(result);
                         
                         
                         if (result == CommandResults.Success)
                         {
                             // Example: from an unlocked mode with drawers 2 and 5 opened, a
                             // successful Lock waits 1 s, loads the stored images for drawers 2
                             // and 5, sends them and clears the list.
                             if (unlockFreshFromPreviousClose)
                             {
                                 Thread.Sleep(1000);
                                 var imageINfo = new List<DrawerImageData>();
                                 
                                 
                                 // create the bitmap from from the archive data in the test installation...
                                 var errorFilePathList = new List<string>();
                                 foreach (var drawerNumber in mOpenedDrawersThisSessionList)
                                 {
                                     
                                     // this file look-up and handling approach could be better, but since emulators are for testing,
                                     // it shouldn't really matter.
                                     Bitmap drawerImage = null;
                                     // Describes the locally stored drawer image for this serial
                                     // number and drawer, without asking the service to download
                                     // it.
                                     var type = new WcfFileTransferRequest()
                                                {
                                                    Type = FileTypes.DrawerImage, TypeIndex =
                                                        drawerNumber, DownloadFromService = false,
                                                        SerialNumber = this.mSerialNumber
                                                };
                                     // The locator turns the request into the local file path
                                     // checked below.
                                     var loc = new ToolControlOperations.FileTransfer.FileTypesLocator(type);
                                     var filePath = loc.FullPath;
                                     // testing/archive client emulation requires this support - actual device we expect archive service to manage
                                     // this. - ie any camera frame sent from actual box will be filled in
                                     if (File.Exists(filePath))

                                     {
                                         // The file is read fully into memory first. Copying the
                                         // image into a new Bitmap inside the using block lets the
                                         // stream be disposed, which GDI+ images would otherwise
                                         // need to stay open.
                                         using (var memoryStream = new MemoryStream(File.ReadAllBytes(filePath)))
                                         {
                                             var img = Image.FromStream(memoryStream);
                                             
                                             // Optional - media requested at half res then doubled.... 
                                             if (SendFullResolutionImages)
                                             {
                                                 // Doubles each dimension, so a 640x240 file becomes
                                                 // a 1280x480 bitmap.
                                                 drawerImage = new Bitmap(img,
                                                                          new Size(img.Width * 2, img.Height * 2));
                                             }
                                             else 
                                             {
                                                 drawerImage = new Bitmap(img);
                                             }
                                         }

                                     }
                                     else
                                     {
                                         // Missing files do not stop the loop; their paths are
                                         // collected for one warning after the images are sent.
                                         errorFilePathList.Add(filePath);
                                     }

                                     if (drawerImage != null)
                                     {
                                         // The same Bitmap instance goes into two entries for the
                                         // drawer, one with the flag true and one with it false.
                                         imageINfo.Add(
                                                       new DrawerImageData(drawerImage, drawerNumber,
                                                                           true));
                                         imageINfo.Add( new DrawerImageData(drawerImage, drawerNumber,
                                                                           false));
                                     }
                                     
                                 }
                                 
                                 // Sent even when no drawer was opened or no file was found, in
                                 // which case subscribers get an empty set.
                                 TestImageSetCompleted(imageINfo);
                                 mOpenedDrawersThisSessionList.Clear();
                                 if (errorFilePathList.Count > 0)
                                 {
                                     Log.Write(Log.Type.WARNING, "Emulator missing files to fake archive images:\n" + string.Join("\n", errorFilePathList));

                                 }
                             } else if (newMode.IsLockedMode())
                             {
                                 mOpenedDrawersThisSessionList.Clear();
                             }
                         }


                     });
        }

        /// <summary>
        /// When true, archive images are scaled up by two in each dimension before being sent.
        /// </summary>
        public bool SendFullResolutionImages { get; set; } = false;

        /// <summary>
        /// Only logs; cameras, events and images are left as they are.
        /// </summary>
        public void Dispose()
        {
            Log.Write("Mock Dispose");
        }

        public IEnumerable<IHardwarCommandExecutorWithErrorEvent> CameraSetInterface
        {
            get => mCameraSetInterface;
            set => throw new NotSupportedException();
        }

        public List<CameraCalibrationData> CameraCalibrationDataSet
        {
            get => mCameraCalibrationDataSet;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Assignments are ignored and this instance is always returned.
        /// </summary>
        public IHardwareCommandExecuter SetSystemModeInterface 
        {
            get => this;
            set {} 
        }

        /// <summary>
        /// Dispatches on the concrete command type. Lock-state queries and mode changes are
        /// simulated, and every other command simply gets an acknowledgement.
        /// </summary>
        public void SendCommandToDevice(IHardwareCommandProvider provider)
        {
            if (provider is GetLockStateCommand)
            {
                Task.Run(() =>
                         {
                             // Waits 250 ms to mimic the query, then derives the reported state
                             // from the lock behaviour. In Normal it follows the last commanded
                             // mode.
                             Thread.Sleep(250);
                             var isLocked = true;
                             switch (mLockBehavior)
                             {
                                 case ToolboxHALMockLockBehaviors.Normal:
                                     isLocked = mLastCommandedMode.IsLockedMode();
                                     break;
                                 case ToolboxHALMockLockBehaviors.ForceLocked:
                                     isLocked = true;
                                     break;
                                 case ToolboxHALMockLockBehaviors.ForceUnlocked:
                                     isLocked = false;
                                     break;
                                 default:
                                     throw new NotImplementedException();
                             }

                             // The third response byte carries the state, 0 for locked and 1 for
                             // unlocked, after two leading zero bytes.
                             provider.ProcessResponse(new byte[] { 0, 0, (byte)(isLocked ? (byte)0 : (byte)1) });
                             provider.Finished();
                         });
                

            }
            else if (provider is SetSystemModeCommand)
            {
                // The first payload byte is read as the requested mode, and the command's own
                // results callback receives the outcome.
                var newMode = (SystemModes)provider.GetCommandPayload()[0];
                SendSetSystemMode(newMode, provider.ResultsCallback);
            }
            else
            {
                Task.Run(() =>
                         {
                             Thread.Sleep(10);
                             // Every other command is acknowledged with two zero bytes after 10
                             // ms, then finished.
                             provider.ProcessResponse(new byte[]{0, 0});
                             provider.Finished();
                         });
            }
        }

        /// <summary>
        /// The delay argument is 5 when the constructor asked for a simulated wait and 0 otherwise.
        /// The result delegate is called later by the initializer, so SetInitializeResult still
        /// takes effect if it runs before that call.
        /// </summary>
        public IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters, WcfConfig deviceConfig)
        {
            return new HardwareInitializerMock(true, mSimulateInitWithWait ? 5 : 0, InitializeResult, null,
                                               "Simulating hardware initialization");
        }

        /// <summary>
        /// Always reports Success after one second.
        /// </summary>
        public void ShutoffCameras(Action<CommandResults> callback)
        {

            Task.Run(() =>
                     {
                         Thread.Sleep(1000);
                         callback?.Invoke(CommandResults.Success);
                     });
            
        }

        /// <summary>
        /// The shutdown parameters are ignored; Success is reported after one second.
        /// </summary>
        public void Shutdown(int removePowerSeconds, bool emergencyShutdown, Action<CommandResults> callback)
        {
            Task.Run(() =>
                     {
                         Thread.Sleep(1000);
                         callback?.Invoke(CommandResults.Success);
                     });

        }

        /// <summary>
        /// The requested eject mode is not stored; Success is reported after 10 ms.
        /// </summary>
        public void SetBatteryEjectMode(bool isEjectMode, Action<CommandResults> resultCallback)
        {
            Task.Run(() =>
                     {
                         Thread.Sleep(10);
                         resultCallback?.Invoke(CommandResults.Success);
                     });
            
        }

        /// <summary>
        /// SendSetSystemMode reads this value but its outcome does not depend on it.
        /// </summary>
        public bool SupportsSetSystemMode { get; set; } = false;


        #endregion

        #region IHardwareInitializer

        /// <summary>
        /// Logs and returns whatever result was last selected, which is the enum default if none
        /// was set.
        /// </summary>
        private ConditionCodes InitializeResult()
        {
            Log.Write($"Returning simulated hardware initialize result of {mSelectedInitResult}");
            return mSelectedInitResult;
        }

        /// <summary>
        /// Chooses the condition that later simulated initializations will report.
        /// </summary>
        public void SetInitializeResult(ConditionCodes result)
        {
            mSelectedInitResult = result;
        }

        #endregion
    }
}

/*
 * Edits the camera chip's shutter width and target intensity, then writes them to every camera.
 * The constructor loads the current values from the first calibration data set entry as text. The
 * overlay host calls FinishRequest and CancelRequest. Both block the calling thread on a
 * ManualResetEvent, which dialog answers and device command callbacks set. A save confirms with
 * the user and publishes Calibration mode. It enters toolbox mode, then sends and burns the data
 * one camera at a time. Only after the last camera succeeds does it log the changes, update the
 * stored values, publish Normal mode and reinitialize the hardware.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common;
using static ToolControlDevice.Hardware.CameraBoard.CameraCalibrationData;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration.CameraChipConfig
{
    public class CameraChipConfigEditVM : NotifyPropertyChangedBase, IStandardOverlayContent, IDisposable
    {
        readonly IDeviceInfo mInfo;
        readonly ToolboxHardware mToolboxHardware;
        readonly Action<object> mOnFinishedCallback;
        readonly CameraChipConfigData mInitialConfigData;

        /// <summary>
        /// Cleared at the start of FinishRequest and set back to true only on the cancelled or
        /// failed paths, so after a successful save it stays false.
        /// </summary>
        public bool CanCancel { get; private set; } = true;

        public CameraChipConfigEditVM(IDeviceInfo info, ToolboxHardware toolboxHardware, System.Action<object> onFinishedCallback)
        {
            mInfo = info;
            mToolboxHardware = toolboxHardware;
            mOnFinishedCallback = onFinishedCallback;
            // The values written back after a successful save (at the end of FinishRequest) go to
            // this same object, so it also serves as the "before" value for later edits.
            mInitialConfigData = mToolboxHardware.HardwareLayer.CameraCalibrationDataSet[0].CameraChipConfig;
            // A null stored value gives a null text field rather than an empty string.
            mShutterWidth = mInitialConfigData.ShutterWidth?.ToString();
            mTargetIntensity = mInitialConfigData.TargetIntensity?.ToString();
        }

        public void Launch()
        {
            new StandardOverlayVM(
                mInfo,
                GUIStrings.CameraChipConfiguration,
                this)
                .Launch();
        }

        public static ConditionInfo PreConditionCheck(ToolboxHardware toolboxHardware)
        {
           // Reports ServiceUnavailable when toolboxHardware is null or SupportsLogin is not true;
           // otherwise NoError.
           return new ConditionInfo(toolboxHardware?.SupportsLogin != true ? ConditionCodes.ServiceUnavailable : ConditionCodes.NoError, ConditionLocations.CameraChipConfigEdit);
        }
        /// <summary>
        /// Blocks until finish runs or the user chooses to keep editing. Returns false only in that
        /// second case, which tells the host to keep the overlay open.
        /// </summary>
        public bool CancelRequest()
        {
            ManualResetEvent resetEvent = new ManualResetEvent(false);
            
            try
            {
                void finish()
                {
                    // A failed save may have published Calibration mode without the Normal-mode
                    // restore that finish2 performs, so leaving after a failure restores Normal
                    // mode and reinitializes the hardware.
                    if (mSavedFailed)
                    {
                        mInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
                        mInfo.HardwareLayer.Reinitialize();
                    }

                    // The finished callback runs with null both here and after a successful save.
                    mOnFinishedCallback?.Invoke(null);
                    resetEvent.Set();
                }

                bool allowCancel = true;

                // CanFinish becomes true after any edit, so the discard prompt appears whenever
                // either field has been touched.
                if(CanFinish)
                {
                    new DialogOverlayVM(
                            GUIStrings.UnsavedChangesWarning,
                            mInfo,
                            (bool discardChanges) =>
                            {
                                if(discardChanges)
                                {
                                    finish();
                                }
                                else
                                {
                                    // Setting the event without calling finish leaves the callback
                                    // uninvoked and makes CancelRequest return false.
                                    allowCancel = false;
                                    resetEvent.Set();
                                }
                            },
                            GUIStrings.UnsavedChangesDiscardOption,
                            GUIStrings.UnsavedChangesReturnOption)
                        .Launch();
                }
                else
                {
                    finish();
                }

                // Either the dialog callback or the direct finish call sets the event. Until then
                // this thread waits.
                resetEvent.WaitOne();
                return allowCancel;
            }
            finally
            {
                resetEvent?.Dispose();
            }
        }

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion

        #region ShutterWidth

        string mShutterWidth;
        const int SHUTTER_WIDTH_MIN = 0;
        const int SHUTTER_WIDTH_MAX = 300;
        const int SHUTTER_WIDTH_DEFAULT = 160;

        public string ShutterWidth
        {
            get
            {
                return mShutterWidth;
            }

            set
            {
                mShutterWidth = value;
                // Any assignment marks the form as changed, even one that writes the same text.
                // Nothing in this class sets CanFinish back to false.
                CanFinish = true;
                OnPropertyChanged();
            }
        }

        public string ShutterWidthName
        {
            get
            {
                // Builds a two-line label such as the localized name, then "0-300 (Default =
                // 160)".
                return $"{GUIStrings.ShutterWidth}{Environment.NewLine}{SHUTTER_WIDTH_MIN}-{SHUTTER_WIDTH_MAX} ({GUIStrings.Default} = {SHUTTER_WIDTH_DEFAULT})";
            }
        }

        public string ShutterWidthDetails { get { return GUIStrings.ShutterWidthDetailedExplanation; } }

        #endregion

        #region TargetIntensity

        string mTargetIntensity;
        const int TARGET_INTENSITY_MIN = 96;
        const int TARGET_INTENSITY_MAX = 216;
        const int TARGET_INTENSITY_DEFAULT = 160;
        public string TargetIntensity
        {
            get
            {
                return mTargetIntensity;
            }

            set
            {
                mTargetIntensity = value;
                CanFinish = true;
                OnPropertyChanged();
            }
        }

        public string TargetIntensityName
        {
            get
            {
                // Same two-line layout as ShutterWidthName, with the range 96-216 and default 160.
                return $"{GUIStrings.TargetIntensity}{Environment.NewLine}" +
                       $"{TARGET_INTENSITY_MIN}-{TARGET_INTENSITY_MAX} ({GUIStrings.Default} = {TARGET_INTENSITY_DEFAULT})";
            }
        }

        public string TargetIntensityDetails { get { return GUIStrings.TargetIntensityDetailedExplanation; } }

        #endregion

        public bool CanFinish { get; private set; }

        /// <summary>
        /// Set by a failed FinishRequest and read by CancelRequest to decide whether to restore
        /// Normal mode.
        /// </summary>
        bool mSavedFailed;

        /// <summary>
        /// Returns true on success and false if the user declines the confirmation. Throws
        /// ToolControlException for invalid input, a failure to enter toolbox mode, or a camera
        /// command error. Validation, the dialog and the device callbacks all report through
        /// errorInfo and resetEvent.
        /// </summary>
        public bool FinishRequest()
        {
            ManualResetEvent resetEvent = new ManualResetEvent(false);
            
            try
            {
                bool success = true;
                // Each field stays null unless its value parsed, was in range and differed from
                // the stored one.
                CameraChipConfigData updatedConfig = new CameraChipConfigData();
                CanCancel = false;
                mSavedFailed = false;
                // A snapshot of the camera interfaces. The chained callbacks below take cameras
                // from it in order, so exactly one command is in flight at a time.
                Queue<IHardwarCommandExecutorWithErrorEvent> cameraQueue = new Queue<IHardwarCommandExecutorWithErrorEvent>(mToolboxHardware.HardwareLayer.CameraSetInterface);
                ConditionInfo errorInfo = null;

                // Work handed to the wait screen. It blocks until the save ends and swallows any
                // exception from the wait.
                void finish()
                {
                    try
                    {
                        resetEvent.WaitOne();
                    }
                    catch
                    {
                    }
                }

                new PleaseWaitVM(
                    finish,
                    GUIStrings.PleaseWait,
                    mInfo,
                    ConditionLocations.CameraChipConfigWaitScreen)
                .Launch();


                
                //
                // Save the shutter time & target intensity
                //
                updatedConfig.ShutterWidth = HandleBudgetParseAndValidation(mShutterWidth,
                                                                            mInitialConfigData.ShutterWidth,
                                                                            SHUTTER_WIDTH_MIN,
                                                                            SHUTTER_WIDTH_MAX,
                                                                            nameof(ShutterWidth),
                                                                            (string currentValue) =>
                                                                            {
                                                                                mShutterWidth = currentValue;
                                                                            });

                // Both fields are always validated, so a bad shutter width does not hide a bad
                // target intensity. Both are listed in errorInfo's details.
                updatedConfig.TargetIntensity = HandleBudgetParseAndValidation(mTargetIntensity,
                                                                               mInitialConfigData.TargetIntensity,
                                                                               TARGET_INTENSITY_MIN,
                                                                               TARGET_INTENSITY_MAX,
                                                                               nameof(TargetIntensity),
                                                                               (x) =>
                                                                               {
                                                                                   mTargetIntensity = x;
                                                                               });

                // At this point errorInfo can only hold InvalidInputDetected from the validation
                // above. In that case nothing is sent and the wait is released at once.
                if(errorInfo == null)
                {
                    saveSetting();
                }
                else
                {
                    resetEvent.Set();
                }

                void saveSetting()
                {
                    string message = ToolControlSystem.LocalizedText.GUIStrings.CameraChipConfigurationChangeWarning;

                    // A new target intensity switches to its own warning text. A change to shutter
                    // width alone keeps the general warning.
                    if (updatedConfig.TargetIntensity != null && updatedConfig.TargetIntensity != mInitialConfigData.TargetIntensity)
                    {
                        message = ToolControlSystem.LocalizedText.GUIStrings.CameraChipConfigurationTargetIntensityChangeWarning;
                    }
                    void setMode()
                    {
                        mInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Calibration);
                        // Cameras are written only after the device confirms entry into toolbox
                        // mode. Any other result is reported as UnableToEnterCalibrationMode.
                        mToolboxHardware.HardwareLayer.SetSystemModeInterface.SendCommandToDevice(new SetSystemModeCommand(ToolControlHardware.Communication.Commands.SystemModes.EnterToolboxMode, (CommandResults result) =>
                        {
                            if(result == CommandResults.Success)
                            {
                                void sendToCamerasAction()
                                {
                                    // Peek rather than Dequeue: the camera stays at the front
                                    // until burnAction dequeues it after its data was accepted.
                                    IHardwarCommandExecutorWithErrorEvent currentCamera = cameraQueue.Peek();

                                    void cameraDataReceived(CommandResults cameraResult)
                                    {
                                        if(cameraResult == ToolControlDevice.Hardware.Commands.CommandResults.Success)
                                        {
                                            burnAction(null);
                                        }
                                        else
                                        {
                                            // A failed data send stops the chain, so later cameras
                                            // in the queue are not written.
                                            status(cameraResult, ConditionLocations.SendCalData, currentCamera.DeviceId);
                                        }
                                    }


                                    currentCamera.SendCommandToDevice(new SendCalDataCommand(updatedConfig, cameraDataReceived));
                                }




                                void burnAction(object x)
                                {
                                    // Each camera is burned right after its data is sent, so for
                                    // two cameras the order is send A, burn A, send B, burn B.
                                    IHardwarCommandExecutorWithErrorEvent currentCamera = cameraQueue.Dequeue();

                                    void burnCameraWindowDataCommand(CommandResults burnResult)
                                    {
                                        if(burnResult == CommandResults.Success)
                                        {
                                            // A camera is removed only after its burn succeeds, so
                                            // an empty queue here means every camera was written.
                                            if(cameraQueue.Count != 0)
                                            {
                                                sendToCamerasAction();
                                            }
                                            else
                                            {
                                                // Changes are logged only once all cameras succeed,
                                                // each with its old value and new value, and only
                                                // for fields that actually changed.
                                                if(updatedConfig.TargetIntensity != null && mInitialConfigData.TargetIntensity != updatedConfig.TargetIntensity)
                                                {
                                                    mInfo.SaveEventLogToDatabase(
                                                                    ToolControlOperations.EventLog.Events.Device.CalibrationLogBuilder.TargetIntensityChanged(mInfo.EventInfo,
                                                                    mInitialConfigData.TargetIntensity?.ToString() ?? string.Empty,
                                                                    updatedConfig.TargetIntensity?.ToString() ?? string.Empty));
                                                }

                                                if(updatedConfig.ShutterWidth != null && mInitialConfigData.ShutterWidth != updatedConfig.ShutterWidth)
                                                {
                                                    mInfo.SaveEventLogToDatabase(
                                                                    ToolControlOperations.EventLog.Events.Device.CalibrationLogBuilder.ShutterWidthChanged(mInfo.EventInfo,
                                                                    mInitialConfigData.ShutterWidth?.ToString() ?? string.Empty,
                                                                    updatedConfig.ShutterWidth?.ToString() ?? string.Empty));
                                                }

                                                // A null field means no change was requested, so the
                                                // stored value is kept.
                                                mInitialConfigData.TargetIntensity = updatedConfig.TargetIntensity ?? mInitialConfigData.TargetIntensity;
                                                mInitialConfigData.ShutterWidth = updatedConfig.ShutterWidth ?? mInitialConfigData.ShutterWidth;
                                                finish2();
                                            }
                                        }
                                        else
                                        {                                         
                                            status(burnResult, ConditionLocations.BurnCameraWindowData, currentCamera.DeviceId);
                                        }
                                    }
                                    
                                    currentCamera.SendCommandToDevice(new BurnCameraWindowDataCommand(burnCameraWindowDataCommand));
                                }


                                sendToCamerasAction();
                            }
                            else
                            {
                                // The mode change itself failed, so the error is tied to the wait
                                // screen rather than to a camera.
                                errorInfo = ConditionCodes.UnableToEnterCalibrationMode.CodeInfo(ConditionLocations.CameraChipConfigWaitScreen);
                                resetEvent.Set();
                            }
                        }));
                    }


                    // The confirmation text is the chosen warning followed by the "are you sure"
                    // question.
                    new DialogOverlayVM($"{message} {GUIStrings.AreYouSure}",
                                        mInfo,
                                        (userIsSure) =>
                                        {
                                            if(userIsSure)
                                            {
                                                setMode();
                                            }
                                            else
                                            {
                                                Log.Write("User cancelled");
                                                // A distinct condition so the error handling below
                                                // returns false instead of throwing.
                                                errorInfo = new ConditionInfo(ConditionCodes.UserCancelledOverlay, ConditionLocations.CameraChipConfigWaitScreen);
                                                resetEvent.Set();
                                            }
                                        },
                                        GUIStrings.Save,
                                        GUIStrings.Cancel)
                    .Launch();
                }


                // For example, "350" for shutter width (0-300) fails and adds "ShutterWidth:
                // Invalid (350)" to the details. The field then reverts to the stored value.
                // "160", when 160 is already stored, returns null without logging. "200" returns
                // 200.
                int? HandleBudgetParseAndValidation(string modifiedValue,
                                               int? currentValue,   
                                               int minValue,
                                               int maxValue,
                                               string propertyName,
                                               Action<string> revertAction)
                {
                    if(Int32.TryParse(modifiedValue, out int value) &&
                            value >= minValue &&
                            value <= maxValue)
                    {
                        if(currentValue != value)
                        {
                            Log.Write($"User changed {propertyName} from {currentValue} to {value}");
                            return value;
                        }
                    }
                    else
                    {
                        Log.Write($"User entered unparsable or out of bounds value {modifiedValue} ... reverting to {currentValue}");

                        // The first invalid field creates the error. The second one appends to it
                        // only while it is still InvalidInputDetected.
                        if(errorInfo == null)
                        {
                            errorInfo = ConditionCodes.InvalidInputDetected.CodeInfo(ConditionLocations.CameraChipConfigWaitScreen);
                        }

                        if(errorInfo.Condition == ConditionCodes.InvalidInputDetected)
                        {
                            errorInfo.Details += Environment.NewLine + $"{propertyName}: {GUIStrings.Invalid} ({modifiedValue})";
                        }

                        // A null stored value reverts the field to an empty string. Raising
                        // PropertyChanged makes the bound view show the reverted text.
                        revertAction(currentValue.ToString());
                        OnPropertyChanged(propertyName);
                    }

                    return null;
                }

                // Released by a validation error, a declined confirmation, a mode or camera
                // failure, or finish2 after the last camera.
                resetEvent.WaitOne();

                #region ErrorHandling

                // Declining the confirmation is not an error: the form can be cancelled again and
                // false is returned.
                if(errorInfo?.Condition == ConditionCodes.UserCancelledOverlay)
                {
                    CanCancel = true;
                    success = false;
                }
                else if(errorInfo != null)
                {
                    // Re-enables cancel and marks the failure so a later CancelRequest restores
                    // Normal mode before leaving.
                    CanCancel = true;
                    mSavedFailed = true;
                    throw new ToolControlException(errorInfo);
                }
                else
                {
                    Log.Write($"Success");
                }

                #endregion

                return success;

                // LOCAL FUNCTIONS
                #region Local Functions

                void finish2()
                {
                    // Runs only after every camera succeeded. It returns the device to Normal mode
                    // and reinitializes the hardware before notifying the host and releasing the
                    // wait.
                    mInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
                    mInfo.HardwareLayer.Reinitialize();

                    mOnFinishedCallback?.Invoke(null);
                    resetEvent.Set();
                }

                void status(ToolControlDevice.Hardware.Commands.CommandResults result, ConditionLocations location, int cameraId)
                {

                    // A timeout becomes CommTimeout and any other result becomes
                    // UnexpectedResponse. The detail text names the camera by its DeviceId.
                    errorInfo = new ConditionInfo(result == CommandResults.Timeout ? ConditionCodes.CommTimeout : ConditionCodes.UnexpectedResponse,
                                                   location,
                                                    $"{GUIStrings.Camera} #{cameraId}");

                    resetEvent.Set();
                }



                #endregion
            }
            finally
            {
                resetEvent?.Dispose();
            }
        }
    }
}

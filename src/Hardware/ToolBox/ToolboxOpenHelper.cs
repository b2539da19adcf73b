/*
 * Opens the toolbox by sending the given open mode through the base state changer, and collects
 * camera wake-from-sleep errors that arrive while the mode change is in progress. Setup subscribes
 * to every camera's hardware error event. On a successful result, the handlers are removed and any
 * failed camera ids are logged, saved to the event log and shown to the operator before the
 * callback runs. Cancelling reports Cancelled, or ContinueWithError when the operator chose to
 * continue.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI.Shared;
using ToolControlHardware.Communication.Commands;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolBoxOpenHelper : AbstractToolBoxStateChanger
    {
        /// <summary>
        /// Receives OK_Passed on success, or Cancelled or ContinueWithError from a cancel.
        /// </summary>
        private readonly Action<ConditionCodes> mCallback;
        private IDeviceInfo mDeviceInfo;
        /// <summary>
        /// Camera ids taken from error details. Duplicates are kept, and the list is never cleared
        /// between retries.
        /// </summary>
        List<int> mCamerasWithFastBootFailures;

        public ToolBoxOpenHelper(IDeviceInfo info, SystemModes openMode, Action<ConditionCodes> callback, bool allowContinueWithError = false)
            : base(openMode, info, allowShutdown: false, allowContinueWithError: allowContinueWithError, allowCancel: true)
        {
            mDeviceInfo = info;
            mCallback = callback;
            mCamerasWithFastBootFailures = new List<int>();
        }

        protected override void Setup()
        {
            foreach (var errorInterface in mHal.CameraSetInterface)
            {
                errorInterface.HardwareErrorEvent += OnCameraHardwareErrorEvent;
            }
        }

        private void OnCameraHardwareErrorEvent(ConditionInfo error)
        {
            if (error.Condition == ConditionCodes.CameraWakeFromSleepError)
            {
                // Only wake-from-sleep errors whose details parse as an integer are recorded; all
                // others are ignored.
                if (Int32.TryParse(error.Details, out int cameraId))
                {
                    mCamerasWithFastBootFailures.Add(cameraId);
                }
            }
        }

        /// <summary>
        /// There is no precondition, so every attempt sends the mode.
        /// </summary>
        protected override bool CheckPrecondition()
        {
            return true;
        }

        protected override void ResultReceived(ConditionCodes result)
        {
            foreach (var errorInterface in mHal.CameraSetInterface)
            {
                errorInterface.HardwareErrorEvent -= OnCameraHardwareErrorEvent;
            }
            
            if (mCamerasWithFastBootFailures.Count > 0)
            {
                // The ids are sorted so the log, the event and the message list them in ascending
                // order. For example, reports of 3, 1 and 3 give 1,3,3.
                List<int> sortedCameras = mCamerasWithFastBootFailures.OrderBy(c => c).ToList();
                Log.Write("Fast boot inactive failures reported: " + string.Join(",", sortedCameras));

                var error = new ConditionInfo(ConditionCodes.CameraWakeFromSleepError,
                    ConditionLocations.L_952,
                    GUIStrings.Camera + ": " + string.Join(",", sortedCameras));

                mDeviceInfo.SaveEventLogToDatabase(PowerLogBuilder.FastBootWakeFromSleepError(mDeviceInfo.EventInfo, sortedCameras));

                // The message overlay is informational. The callback below runs right after it is
                // launched, without waiting for it.
                new MessageOverlayVM(GUIStrings.CameraWakeFromSleepErrorDisplay + "\n(" + error.DevInfo() + ")", mDeviceInfo).Launch();
            }

            mFinished = true;
            if (mCallback != null)
                mCallback(result);
        }

        protected override void CancelInternal(bool continueWithError)
        {
            if (continueWithError)
            {
                mCallback?.Invoke(ConditionCodes.ContinueWithError);
            }
            else
            {
                mCallback?.Invoke(ConditionCodes.Cancelled);
            }
            
        }


    }
}

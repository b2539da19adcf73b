/*
 * Runs a callback-driven sequence that powers the cameras down, then brings them up one slot at a
 * time to give each its system configuration and ID. Start shuts off the cameras and cuts their
 * power, waits for the power to settle, then opens a HardwareInterface listener for each
 * CameraHardwareSlots value and powers on the target slot. The first listener to report a
 * connection starts a CameraInitializer. On success the camera gets the system config, then its
 * ID, then its slot is powered off and the target advances, until Caboose is done. Every failure
 * or timeout, and the final success, goes through FinishProcess, which reports one ConditionInfo
 * to the callback.
 */
using System;
using System.Collections.Generic;
using Common;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Toolbox.Configuration;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class Configurator : IHardwareInitializer
    {
        public event Action<string> StatusUpdated;
        /// <summary>
        /// Holds the open slot listeners; a configured camera's interface is taken out, and a new
        /// listener for its slot is added before the next camera starts.
        /// </summary>
        private readonly List<HardwareInterface> mCamHardwareInterfaceList = new List<HardwareInterface>();
        private Action<ConditionInfo> mResultCallback;
        private readonly IToolboxHAL mHwLayer;
        /// <summary>
        /// One timer serves both the power-settle waits and the camera-connect timeout;
        /// FinishProcess disposes it and sets it to null.
        /// </summary>
        private TimerWithStatusUpdate mTimeoutTimer; 
        private readonly FirmwareVersions mFirmwareVersions;
        private HardwareInterface mCurrentActiveHardwareInterface;
        /// <summary>
        /// The slot whose listener was just removed, kept so that CheckForAllCamerasFinished can
        /// reopen it.
        /// </summary>
        private CameraHardwareSlots mSlotToRecreate;
        private readonly ConfigurationSelectionData mConfigurationData;
        private CameraHardwareSlots mCurrentTargetHardwareSlot;
        private CameraHW mConnectedCameraHw;

        /// <summary>
        /// Stops a second connection event from starting another CameraInitializer while one is
        /// running; cleared when the initializer reports.
        /// </summary>
        private bool mInitializeInProgress;

        public Configurator(IToolboxHAL hwLayer, ConfigurationSelectionData config)
        {
            mConfigurationData = config;
            mHwLayer = hwLayer;
            mTimeoutTimer = new TimerWithStatusUpdate();
            mFirmwareVersions = new FirmwareVersions();
            // Configuration starts at Master and moves forward by enum value, see
            // CheckForAllCamerasFinished.
            mCurrentTargetHardwareSlot = CameraHardwareSlots.Master;
        }

        public void Start(Action<ConditionInfo> callback)
        {
            Log.Write($@"Starting configurator: {mConfigurationData.LogInfo()}");
            mResultCallback = callback;
            mInitializeInProgress = false;
            // The whole chain starts here; each later step is started from the previous step's
            // result callback.
            DisposeCameras();
        }

        private void FinishProcess(ConditionInfo result) 
        {
            // The timer is disposed first so that a pending wait can't fire another step after the
            // result is reported.
            if (mTimeoutTimer != null)
            {
                mTimeoutTimer.Dispose();
                mTimeoutTimer = null;
            }
                
            foreach (var camera in mCamHardwareInterfaceList)
            {
                camera.Dispose();
            }

            // Status listeners are told the final condition before the caller's callback runs.
            StatusUpdated?.Invoke(result.Condition.ToString());
            mResultCallback?.Invoke(result);
        }

        private void DisposeCameras()
        {
            Log.Write(@"Disposing active camera set");
            StatusUpdated?.Invoke(GUIStrings.Preparing + @": " + GUIStrings.Camera + @" (" + GUIStrings.All + @")");
            mHwLayer.ShutoffCameras(OnDisposeCamerasResult);
        }

        private void OnDisposeCamerasResult(CommandResults result)
        {
            // The ShutoffCameras result is only logged; power-off goes ahead whatever it is.
            Log.Write(result);
            TurnOffAllCameras();
        }

        private void TurnOffAllCameras()
        {
            Log.Write("Turning off all cameras. ");
            StatusUpdated?.Invoke(GUIStrings.Shutdown + @" " + GUIStrings.Camera + @" (" + GUIStrings.All + @")");
            mHwLayer.CameraPowerControllerInterface.SendCommandToDevice(new SetCameraPowerStateCommand(false, OnTurnOffAllCamerasResult));
        }

        private void OnTurnOffAllCamerasResult(CommandResults result)
        {
            StatusUpdated?.Invoke(result.ToString());
            if (result == CommandResults.Success)
            {
                // Waits 8 seconds after cutting all power before any slot listener is created.
                var waitTime = 8;
                Log.Write($"Waiting {waitTime} seconds for power to settle.");
                mTimeoutTimer.StartTimer(waitTime, GUIStrings.Waiting, (m) =>
                {
                    StatusUpdated?.Invoke(m);
                }, OnPowerOffWaitExpired);
            }
            else
            {
                // If power can't be cut, the run ends as CameraUnresponsive at the toolbox
                // controller.
                FinishProcess(new ConditionInfo(ConditionCodes.CameraUnresponsive, ConditionLocations.ToolboxController));
            }
        }

        private void OnPowerOffWaitExpired()
        {
            ListenToAllCameraSlots(); 
        }

        private void ListenToAllCameraSlots()
        {
            // A listener opens for every enum value, Caboose included, whatever NumCameras says.
            foreach (CameraHardwareSlots camSlot in Enum.GetValues(typeof(CameraHardwareSlots)))
            {
                InitCameraSlotListener(camSlot);
            }
            TurnOnCurrentCamera();
        }

        private void InitCameraSlotListener(CameraHardwareSlots slot)
        {
            var hwInterface = new HardwareInterface(slot);
            // Subscribes before StartConnecting so that a connection reported at once still
            // reaches the handler.
            hwInterface.ConnectionChangedEvent += OnCameraHwConnectionChangedEvent;
            hwInterface.StartConnecting();
            mCamHardwareInterfaceList.Add(hwInterface);
        }

        private void TurnOnCurrentCamera()
        {
            var waitTime = 10;
            Log.Write($"Waiting {waitTime} seconds for camera {(int)mCurrentTargetHardwareSlot} to connect");
            // The timeout starts before the power-on command; if no listener connects within 10
            // seconds, the run ends as MaximumRetiresExceeded for this slot.
            mTimeoutTimer.StartTimer(waitTime, $"{GUIStrings.Waiting}: {GUIStrings.Camera} {(int)mCurrentTargetHardwareSlot} {GUIStrings.Connecting}", (m) =>
            {
                StatusUpdated?.Invoke(m);
            }, OnCameraConnectWaitExpired);
            mHwLayer.CameraPowerControllerInterface.SendCommandToDevice(new SetCameraPowerStateCommand(mConfigurationData.CameraConfig, mCurrentTargetHardwareSlot, true, OnTurnOnCurrentCameraResult));
        }

        private void OnCameraConnectWaitExpired()
        {
            FinishProcess(new ConditionInfo(ConditionCodes.MaximumRetiresExceeded, ConditionLocations.CameraSlots, mCurrentTargetHardwareSlot.ToString()));
        }

        private void OnTurnOnCurrentCameraResult(CommandResults result)
        {
            // Only failure is handled here; on success, the connection event stops the timer and
            // continues the chain.
            if (result != CommandResults.Success)
            {
                mTimeoutTimer.StopTimer();
                StatusUpdated?.Invoke(result.ToString());
                FinishProcess(new ConditionInfo(ConditionCodes.Undetermined, ConditionLocations.CameraSlots, mCurrentTargetHardwareSlot.ToString()));
            }
        }

        private void OnCameraHwConnectionChangedEvent(object sender, bool isConnected) 
        {
            // Disconnections are ignored, and whichever listener connects first becomes the active
            // camera, whatever its slot.
            if (isConnected && !mInitializeInProgress)
            {
                mTimeoutTimer.StopTimer();
                mInitializeInProgress = true;
                mCurrentActiveHardwareInterface = sender as HardwareInterface;
                var initializer = new CameraInitializer(mFirmwareVersions, mCurrentActiveHardwareInterface, false, 20);
                initializer.StatusUpdatedAlt += OnCameraInitializerStatusUpdated;
                initializer.Start(OnCameraInitializationResult);
            }
        }

        private void OnCameraInitializerStatusUpdated(string status, CameraHardwareSlots sender)
        {
            StatusUpdated?.Invoke(status);
        }

        private void OnCameraInitializationResult(ConditionInfo result, CameraInitializer sender) 
        {
            // Clears the flag, unhooks status forwarding and wraps the initializer's interface in
            // a CameraHW for the next commands before the initializer is disposed.
            mInitializeInProgress = false;
            sender.StatusUpdatedAlt -= OnCameraInitializerStatusUpdated; 
            mConnectedCameraHw = new CameraHW(sender.HardwareInterface, (int)sender.AssignedCameraSlot);
            sender.Dispose();
            if (result.Condition == ConditionCodes.Success)
            {
                SendSystemConfigToConnectedCamera();
            }
            else
            {
                // Initialization failures keep their own condition code, reported at the Cameras
                // location.
                FinishProcess(new ConditionInfo(result.Condition, ConditionLocations.Cameras));
            }
        }

        private void SendSystemConfigToConnectedCamera()
        {
            StatusUpdated?.Invoke($"{GUIStrings.Set} {GUIStrings.SystemConfiguration}: {GUIStrings.Camera} {mCurrentTargetHardwareSlot}");
            // Sends the camera count, drawer count and one-indexed drawer positions from the
            // selection data.
            mConnectedCameraHw.SendCommandToDevice(new SetCameraSystemConfigCommand(mConfigurationData.NumCameras, mConfigurationData.NumDrawers, mConfigurationData.DrawerPositionsOneIndexed, OnSendSystemConfigToConnectedCameraResult));
        }

        private void OnSendSystemConfigToConnectedCameraResult(CommandResults result)
        {
            if (result == CommandResults.Success)
            {
                SendCameraIdToConnectedCamera();
            }
            else
            {
                FinishProcess(new ConditionInfo(ConditionCodes.Undetermined, ConditionLocations.Cameras));
            }
        }

        private void SendCameraIdToConnectedCamera()
        {
            StatusUpdated?.Invoke($"{GUIStrings.Set} {GUIStrings.Camera} # {mCurrentTargetHardwareSlot}"); 
            // The ID given is the current target slot, not the slot the listener connected on.
            mConnectedCameraHw.SendCommandToDevice(new SetCameraIdCommand(mCurrentTargetHardwareSlot, 0, OnSendCameraIdToConnectedCameraResult));
        }
        
        private void OnSendCameraIdToConnectedCameraResult(CommandResults result)
        {
            // Runs on success and on failure: the interface leaves the list that FinishProcess
            // disposes, and the CameraHW wrapper is released.
            mSlotToRecreate = mCurrentActiveHardwareInterface.CameraSlot;
            mCamHardwareInterfaceList.Remove(mCurrentActiveHardwareInterface);

            mConnectedCameraHw.Dispose();
            mConnectedCameraHw = null;
            if (result == CommandResults.Success)
            {
                TurnOffCurrentCamera(); 
            }
            else
            {
                FinishProcess(new ConditionInfo(ConditionCodes.Undetermined, ConditionLocations.CameraConfiguration));
            }
        }

        private void TurnOffCurrentCamera()
        {
            StatusUpdated?.Invoke($"{GUIStrings.Shutdown} {GUIStrings.Camera} {(int)mCurrentTargetHardwareSlot}");
            // Only the target slot is powered off; the other listeners stay open.
            mHwLayer.CameraPowerControllerInterface.SendCommandToDevice(new SetCameraPowerStateCommand(mConfigurationData.CameraConfig, mCurrentTargetHardwareSlot, false, OnTurnOffCurrentCameraResult));
        }

        private void OnTurnOffCurrentCameraResult(CommandResults result)
        {
            if (result == CommandResults.Success)
            {
                var waitTime = 8;
                // After an 8-second settle, CheckForAllCamerasFinished decides whether to go on.
                mTimeoutTimer.StartTimer(waitTime, GUIStrings.Waiting, (m) =>
                {
                    StatusUpdated?.Invoke(m);
                }, OnSinglePowerOffWaitExpired);
            }
            else
            {
                FinishProcess(new ConditionInfo(ConditionCodes.Undetermined, ConditionLocations.CameraPowerController));
            }
        }

        private void OnSinglePowerOffWaitExpired()
        {
            CheckForAllCamerasFinished();
        }

        private void CheckForAllCamerasFinished()
        {
            // Caboose is always the last target, so finishing it ends the run with Success.
            if (mCurrentTargetHardwareSlot == CameraHardwareSlots.Caboose)
            {
                FinishProcess(new ConditionInfo(ConditionCodes.Success, ConditionLocations.ToolboxController));
            }
            else
            {
                // Reopens the freed slot's listener so that the next camera can connect on it.
                InitCameraSlotListener(mSlotToRecreate);
                // The last numbered slot has int value NumCameras - 1: with NumCameras 3, a target
                // of 1 moves to 2, and a target of 2 moves to Caboose.
                if ((int) mCurrentTargetHardwareSlot == mConfigurationData.NumCameras - 1)
                {
                    mCurrentTargetHardwareSlot = CameraHardwareSlots.Caboose;
                }
                else
                {
                    mCurrentTargetHardwareSlot += 1;
                }
                TurnOnCurrentCamera();
            }
        }
    }
}

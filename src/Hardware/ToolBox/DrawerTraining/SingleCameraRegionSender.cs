/*
 * Drives one camera through a training session as a chain of commands: start training, one ROI
 * definition per assigned region, then stop training. Each command's completion callback advances
 * the state in ProcessSuccessResult, which then sends the command for the new state through
 * SendNextPacket, so only one command is outstanding at a time. A failed command, a cancel, or
 * reaching Finished reports a ConditionInfo through the callback given to StartSending. The
 * IsFinished flag limits that report to one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDevice.Hardware;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    internal class SingleCameraRegionSender
    {
        private readonly string mCameraId;
        private readonly int mDrawerNumber;
        private List<AssignedSilData> mRegionsToSend;
        private IHardwareCommandExecuter mCameraInterface;
        private Action<ConditionInfo> mResultCallback;

        /// <summary>
        /// Number of ROI commands the camera acknowledged; it is also the index of the next region
        /// to send.
        /// </summary>
        public int SentRegions { get; private set; }
        public int RegionCount { get; }
        public bool IsFinished { get; private set; }
        public enum CurrentStates
        {
            Idle,
            StartTraining,
            SendingRois,
            StopTraining,
            Finished,
            Failed
        }
        public CurrentStates CurrentState { get; private set; }


        public SingleCameraRegionSender(string cameraId, int drawerNumber, List<AssignedSilData> regionsToSend, IHardwareCommandExecuter cameraInterface)
        {
            mCameraId = cameraId;
            mCameraInterface = cameraInterface;
            mRegionsToSend = regionsToSend;
            RegionCount = regionsToSend.Count;
            SentRegions = 0;
            mDrawerNumber = drawerNumber;
            CurrentState = CurrentStates.Idle;
            IsFinished = false;
        }

        /// <summary>
        /// Only an idle sender starts, and later calls do nothing. Stepping from Idle moves to
        /// StartTraining and sends its command.
        /// </summary>
        public void StartSending(Action<ConditionInfo> callback)
        {
            if (CurrentState == CurrentStates.Idle)
            {
                mResultCallback = callback;
                ProcessSuccessResult();
            }
        }

        /// <summary>
        /// Marks a running sender Failed and reports OPERATION_CANCELLED. A command result that
        /// arrives afterwards finds the Failed state or the IsFinished flag and reports nothing
        /// more.
        /// </summary>
        public void Cancel()
        {
            if (CurrentState != CurrentStates.Finished && CurrentState != CurrentStates.Failed)
            {
                CurrentState = CurrentStates.Failed;
                Finished(new ConditionInfo(ConditionCodes.OPERATION_CANCELLED, ConditionLocations.DrawerTrainingSendRegions));
            }
        }

        private void SendNextPacket()
        {
            switch (CurrentState)
            {
                // Idle and Failed send nothing, which ends the chain.
                default:
                case CurrentStates.Failed:
                    break;

                // Finished has no command of its own; reaching it reports success.
                case CurrentStates.Finished:
                    Finished(new ConditionInfo(ConditionCodes.None, ConditionLocations.DrawerTrainingSendRegions));
                    break;

                case CurrentStates.StartTraining:
                    Log.Write($"Sending start training to camera {mCameraId}, {mRegionsToSend.Count} assigned regions to send");
                    mCameraInterface.SendCommandToDevice(new DrawerTrainingStateToggleCommand(mDrawerNumber, true, OnCameraSendDataResult));
                    break;

                case CurrentStates.SendingRois:
                    // Example with two regions: the camera gets start, the regions at index 0 and
                    // 1, then stop, four commands in all.
                    AssignedSilData regionToSend = mRegionsToSend[SentRegions];
                    mCameraInterface.SendCommandToDevice(new DefineCameraRoiCommand(regionToSend.CameraRegionID, regionToSend.Silhouette, OnCameraSendDataResult));
                    break;

                case CurrentStates.StopTraining:
                    Log.Write("Sending stop training to camera " + mCameraId);
                    mCameraInterface.SendCommandToDevice(new DrawerTrainingStateToggleCommand(mDrawerNumber, false, OnCameraSendDataResult));
                    break;
            }
        }

        private void ProcessSuccessResult()
        {
            switch (CurrentState)
            {
                case CurrentStates.Idle:
                    CurrentState = CurrentStates.StartTraining;
                    break;

                // With no regions the ROI state is skipped, and stop training is sent next.
                case CurrentStates.StartTraining:
                    if(mRegionsToSend.Count > 0)
                    {
                        CurrentState = CurrentStates.SendingRois;
                    }
                    else
                    {
                        CurrentState = CurrentStates.StopTraining;
                    }
                    break;

                case CurrentStates.SendingRois:
                    SentRegions++;
                    if(SentRegions == mRegionsToSend.Count)
                    {
                        CurrentState = CurrentStates.StopTraining;
                    }
                    break;

                case CurrentStates.StopTraining:
                    CurrentState = CurrentStates.Finished;
                    break;
                // Returning here skips SendNextPacket, so a late success after a cancel or failure
                // sends nothing.
                case CurrentStates.Failed:
                    return;
            }

            SendNextPacket();
        }

        private void OnCameraSendDataResult(CommandResults result)
        {
            if(result == CommandResults.Success)
            {
                ProcessSuccessResult();
                return;
            }
            // While ROIs are being sent, the region at SentRegions is the one in flight. During
            // start training it is the first unsent region.
            if (SentRegions < mRegionsToSend.Count)
            {
                Log.Write(Log.Type.WARNING, $"Failed on camera#: {mCameraId}, camRegionId: {mRegionsToSend[SentRegions].CameraRegionID}, sil: {mRegionsToSend[SentRegions].Silhouette.LogInfo()}");
            }
            else
            {
                Log.Write(Log.Type.WARNING, $"Failed on camera#: {mCameraId}, state: {CurrentState}");
            }

            CurrentStates prevState = CurrentState;
            CurrentState = CurrentStates.Failed;
            // A timeout maps to TIMEOUT_ERROR and any other failure to COMMUNICATION_ERROR. The
            // message carries the state before the failure and the progress, e.g. 1/3 regions
            // sent.
            Finished(new ConditionInfo(result == CommandResults.Timeout ? ConditionCodes.TIMEOUT_ERROR : ConditionCodes.COMMUNICATION_ERROR, ConditionLocations.DrawerTrainingSendRegions, $"Camera {mCameraId}, {prevState}, {SentRegions}/{RegionCount} regions sent."));
        }

        private void Finished(ConditionInfo result)
        {
            if (!IsFinished)
            {
                IsFinished = true;
                mResultCallback?.Invoke(result);
            }
        }
    }
}

/*
 * Sends assigned silhouette regions to a set of cameras in parallel, with one
 * SingleCameraRegionSender per camera interface, and reports a single combined result. Camera
 * numbers are 1-based positions in the interface list. Each sender reports back through
 * OnCameraRegionSenderResult, where the first error cancels all senders. The caller's callback
 * fires once, after every sender has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    public class RegionSender
    {
        private int mPercentComplete;
        public int PercentComplete {
            get
            {
                UpdateCompletionPercentage();
                return mPercentComplete;
            }
        }
        private readonly object mLockObject = new object();

        private List<SingleCameraRegionSender> mCameraRegionSenders;
        private readonly Action<ConditionInfo> mCallback;
        private ConditionInfo mFirstErrorResponse;
        private bool mCallbackFired;

        public RegionSender(int drawerNumber, List<IHardwareCommandExecuter> cameraSetInterface, List<AssignedSilData> assignedRegions, Action<ConditionInfo> callback)
        {
            mCallback = callback;

            mPercentComplete = 0;

            mCameraRegionSenders = new List<SingleCameraRegionSender>();
            List<IGrouping<int, AssignedSilData>> grouped = assignedRegions.GroupBy(ar => ar.CameraNumber).ToList();
            // Each region's camera number must lie between 1 and the interface count, e.g. 1 to 3
            // for three interfaces; anything else throws before any sender is created.
            if (grouped.Any(gr => (gr.Key > cameraSetInterface.Count || gr.Key < 1)))
            {
                throw new Exception();
            }

            // Assign camera interfaces, match to groups
            int cameraNumber = 1;
            foreach (IHardwareCommandExecuter hardwareCommandExecuter in cameraSetInterface)
            {
                // A camera with no regions still gets a sender with an empty list, so it still
                // runs its start and stop training commands.
                var regions = grouped.FirstOrDefault(gr => gr.Key == cameraNumber)?.ToList() ?? new List<AssignedSilData>();
                mCameraRegionSenders.Add(new SingleCameraRegionSender(cameraNumber.ToString(), drawerNumber, regions, hardwareCommandExecuter));

                cameraNumber++;
            }
        }

        public void StartSendingRegionsToCameras()
        {
            foreach (SingleCameraRegionSender sender in mCameraRegionSenders)
            {
                sender.StartSending(OnCameraRegionSenderResult);
            }
        }

        private void UpdateCompletionPercentage()
        {
            int totalRegions = mCameraRegionSenders.Sum(crs => crs.RegionCount);
            int sentRegions = mCameraRegionSenders.Sum(crs => crs.SentRegions);
            if (totalRegions == 0)
            {
                mPercentComplete = 100;
                return;
            }

            // Truncates toward zero, so 2 of 3 regions sent gives 66. With no regions at all it
            // reports 100 instead of dividing by zero.
            mPercentComplete = (int) (((double)sentRegions / (double)totalRegions) * 100.0);
        }

        private void OnCameraRegionSenderResult(ConditionInfo result)
        {
            bool allFinished = false;
            lock (mLockObject)
            {
                if (result.Condition != ConditionCodes.None)
                {
                    // Cancelling the other senders makes them report OPERATION_CANCELLED through
                    // this same method. Only the first real error is kept and later passed to the
                    // callback.
                    if (mFirstErrorResponse == null)
                    {
                        mFirstErrorResponse = result;
                    }

                    foreach (SingleCameraRegionSender sender in mCameraRegionSenders)
                    {
                        sender.Cancel();
                    }
                }

                // mCallbackFired keeps the final callback to a single call, even though every
                // finishing sender runs this check.
                if (!mCallbackFired && mCameraRegionSenders.All(crs => crs.IsFinished))
                {
                    allFinished = true;
                    mCallbackFired = true;
                }
            }

            if (allFinished)
            {
                mCallback?.Invoke(mFirstErrorResponse ?? new ConditionInfo(ConditionCodes.None, ConditionLocations.DrawerTrainingSendRegions));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Commands
{
    /// <summary>
    /// Runs one <see cref="HardwareCommandQueue"/> per device at the same time and reports once,
    /// when every queue has finished: success when all succeeded, otherwise the first failure
    /// reported. Creating the object starts the queues.
    /// </summary>
    public class MultiHardwareCommandQueues
    {
        private readonly object mLock = new object();
        private readonly Action<ConditionInfo> mCallback;
        private int mRemaining;
        private ConditionInfo mFirstFailure;
        private ConditionInfo mLastResult;

        public MultiHardwareCommandQueues(List<HardwareCommandQueue> queues, Action<ConditionInfo> callback)
        {
            mCallback = callback;
            var toStart = queues ?? new List<HardwareCommandQueue>();
            mRemaining = toStart.Count;
            if (mRemaining == 0)
            {
                mCallback?.Invoke(new ConditionInfo(ConditionCodes.Success, ConditionLocations.emCameraSetInterface));
                return;
            }

            foreach (var queue in toStart.ToList())
            {
                queue.Start(OnQueueFinished);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnQueueFinished(ConditionInfo result)
        {
            bool allDone;
            lock (mLock)
            {
                mLastResult = result;
                if (result?.Condition != ConditionCodes.Success && mFirstFailure == null)
                {
                    mFirstFailure = result;
                }

                allDone = --mRemaining == 0;
            }

            if (allDone)
            {
                mCallback?.Invoke(mFirstFailure ?? mLastResult);
            }
        }
    }
}

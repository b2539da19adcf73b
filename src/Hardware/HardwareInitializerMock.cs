/*
 * Simulates hardware start-up for tests. Start runs in the background and counts down one status
 * message per second. It then reports a condition code through an optional utility callback and
 * then the caller's callback. The code comes from resultGetter when given, otherwise from
 * initWillSucceed.
 */
using System;
using System.Threading;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware
{
    public class HardwareInitializerMock: IHardwareInitializer
    {
        private readonly bool mInitWillSucceed;
        private readonly Action<ConditionInfo> mMockUtilityCallback;
        private readonly Func<ConditionCodes> mResultGetter;
        private readonly int mInitDelaySeconds;
        private readonly string mStatusBaseMessage;

        public HardwareInitializerMock(bool initWillSucceed, int initDelaySeconds = 5, Func<ConditionCodes> resultGetter = null, Action<ConditionInfo> mockUtilityCallback = null,
            string statusBaseMessage = "Simulating hardware initialization")
        {
            mInitWillSucceed = initWillSucceed;
            mMockUtilityCallback = mockUtilityCallback;
            mInitDelaySeconds = initDelaySeconds;
            mResultGetter = resultGetter;
            mStatusBaseMessage = statusBaseMessage;
        }
        public event Action<string> StatusUpdated;
        public void Start(Action<ConditionInfo> callback)
        {
            ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.BackgroundTask, callback, delegate
            {
                // A delay of 5 posts ": 5" down to ": 1", one second apart; a zero or negative
                // delay posts nothing and reports at once.
                for (int i = mInitDelaySeconds; i > 0; --i)
                {
                    StatusUpdated?.Invoke($"{mStatusBaseMessage}: {i}");
                    Thread.Sleep(1000);
                }
                
                var resultCode = mResultGetter != null? mResultGetter.Invoke(): (mInitWillSucceed? ConditionCodes.NoError:ConditionCodes.CameraInitializationFailure);
                // Each callback receives its own ConditionInfo instance with the same code and the
                // DeviceReset location.
                mMockUtilityCallback?.Invoke(new ConditionInfo(resultCode, ConditionLocations.DeviceReset));
                callback?.Invoke(new ConditionInfo(resultCode, ConditionLocations.DeviceReset));
            });
        }
    }
}

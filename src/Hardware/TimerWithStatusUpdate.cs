/*
 * Runs a countdown on a ProgressTimer, sending each tick's remaining seconds to the caller as
 * "message : ( n )" text and calling a separate expiry callback once the timer runs out.
 * StartTimer stores the message and both callbacks in fields that the tick lambda and
 * ExpireCallback read, and it replaces any timer already held. StopTimer only stops the timer,
 * while Dispose and expiry also release it.
 */
using System;
using Common.Timers;
using ToolControlGUI;

namespace ToolControlDevice.Hardware
{
    public class TimerWithStatusUpdate : IDisposable
    {
        private ProgressTimer mTimer;
        private string mMessageBase;
        private Action<string> mTickCallback;
        private Action mExpireCallback;

        public void Dispose()
        {
            if (mTimer != null)
            {
                mTimer?.Dispose();
                mTimer = null;
            }
        }

        public void StartTimer(int numSeconds, string message, Action<string> onTickCallback, Action onExpiredCallback)
        {
            // Zero or negative durations are rejected before any field is overwritten.
            if (numSeconds <= 0)
                throw new ArgumentException("NumSeconds must be postive value");

            mMessageBase = message;
            mTickCallback = onTickCallback;
            mExpireCallback = onExpiredCallback;

            // Only one ProgressTimer is held at a time, so the previous one is disposed before it
            // is replaced.
            if (mTimer != null)
            {
                mTimer?.Dispose();
                mTimer = null;
            }

            mTimer = new ProgressTimer(() => { ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(ExpireCallback); }, numSeconds,
                (numSecondsLeft) =>
                {
                    ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
                    {
                        mTickCallback?.Invoke($"{mMessageBase} : ( {numSecondsLeft} )");
                    });
                });

            mTimer.Start();
        }

        public void StopTimer()
        {
            mTimer?.Stop();
        }

        private void ExpireCallback()
        {
            // mTimer is cleared before the user callback runs. After Dispose it is already null,
            // so a late expiry does nothing, and a callback that calls StartTimer gets a fresh
            // timer that is not disposed here.
            if (mTimer != null)
            {
                mTimer?.Dispose();
                mTimer = null;
                mExpireCallback?.Invoke();
            }
        }
    }
}

/*
 * Serializes request and response exchanges with a device, so only one command is outstanding at a
 * time. A command is sent again when no reply arrives within a timeout, and a failure callback
 * runs once the retry budget is spent. SendCommandWithRetry sends at once, or, while a response is
 * pending, queues a closure that repeats the same call later. The owner must report replies
 * through CommandWasSuccessful. A reply or a final timeout goes through FinishCommand, which
 * clears the busy flag and starts the next queued command on a pool thread.
 */
using System;
using System.Collections.Generic;
using Common;
using Common.Timers;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware
{
    public class CommunicationRetryer : IDisposable
    {
        private Action mCommand;
        private HardwareCommands mCommandValue;
        private readonly int mAllowedRetries;
        private Action mFailureCallback;
        /// <summary>
        /// Counts down on each timeout, so with N retries a command is sent at most N+1 times. For
        /// example, N=2 gives the first send, two resends and then a failure on the third timeout.
        /// </summary>
        private int mRemainingSendAttempts;
        private OneShotTimer mResendCommandTimer;
        /// <summary>
        /// True from the moment a command is sent until FinishCommand clears it; guarded by
        /// mCommandQueueLock in the send and finish paths.
        /// </summary>
        private bool mWaitingForResponse;

        private readonly Queue<Action> mCommandQueue = new Queue<Action>();

        private readonly object mCommandQueueLock = new object();
        private readonly string mIdString;

        private readonly bool mSuppressQueuedCommandLogWrites;

        public CommunicationRetryer(int retryAttempts, bool suppressQueuedCommandLogWrites = false, string idString = "")
        {
            // Zero is accepted and means a single send with no resends.
            if (retryAttempts < 0)
            {
                throw new ArgumentException("retryAttempts cannot be less than zero");
            }

            mSuppressQueuedCommandLogWrites = suppressQueuedCommandLogWrites;
            mIdString = idString;
            mAllowedRetries = retryAttempts;
            // The 1000 ms interval is only the initial value; every send starts the timer with the
            // caller's timeout.
            mResendCommandTimer = new OneShotTimer(OnResendCommandTimerElapsed, 1000);
        }

        public void Dispose()
        {
            if (mResendCommandTimer != null)
            {
                mResendCommandTimer.Dispose();
                mResendCommandTimer = null;
            }

            mCommandQueue.Clear();
            mFailureCallback = null;
            mCommand = null;
        }

        public void SendCommandWithRetry(Action command,
            Action failureCallback,
            int timeoutMillisecs,
            HardwareCommands commandValue,
            bool isRetriable = true)
        {
            lock (mCommandQueueLock)
            {
                if (mWaitingForResponse)
                {
                    if (!mSuppressQueuedCommandLogWrites)
                    {
                        Log.Write(Log.Type.WARNING,
                            $"{mIdString} Got request to write {commandValue} queue size {mCommandQueue.Count + 1} with while waiting for previous command {mCommandValue} response ... queue the command");
                    }

                    // The closure re-enters this method later, so the queued command gets its own
                    // fresh retry budget and timeout when it finally runs.
                    mCommandQueue.Enqueue(() =>
                    {
                        SendCommandWithRetry(command,
                            failureCallback,
                            timeoutMillisecs,
                            commandValue,
                            isRetriable);
                    });
                    return;
                }

                // Set under the lock so two concurrent callers cannot both pass the busy check;
                // the send itself happens after the lock is released.
                mWaitingForResponse = true;
            }


            mFailureCallback = failureCallback;
            mCommand = command;
            mCommandValue = commandValue;
            // The retry budget resets for every new command; one that is not retriable gets none.
            mRemainingSendAttempts = isRetriable ? mAllowedRetries : 0;
            // A throwing send is only logged. The timer still starts, so the exception is handled
            // like a missing response and retried.
            try
            {
                mCommand?.Invoke();
            }
            catch (Exception e)
            {
                Log.Write(e);
            }

            mResendCommandTimer.Start(timeoutMillisecs);
        }

        private void FinishCommand()
        {
            // Runs on a pool thread. The dequeued closure calls SendCommandWithRetry while this
            // lock is held, which the reentrant lock allows. Because the busy flag was just
            // cleared, it sends at once rather than queueing again.
            System.Threading.Tasks.Task.Run(delegate
            {
                lock (mCommandQueueLock)
                {
                    mWaitingForResponse = false;
                    if (mCommandQueue.Count > 0)
                    {
                        var nextCommand = mCommandQueue.Dequeue();
                        nextCommand();
                    }
                }
            });
        }

        public void CommandWasSuccessful()
        {
            // Stopping first prevents a pending timeout from resending or reporting failure for a
            // command that already succeeded.
            mResendCommandTimer.Stop();
            FinishCommand();
        }

        public void RefreshTimeoutTimer(int timeoutMillisecs)
        {
            // Only extends the wait for a pending command; with nothing outstanding the timer is
            // left alone.
            if (mWaitingForResponse)
            {
                mResendCommandTimer?.Reset(timeoutMillisecs);
            }
        }

        private void OnResendCommandTimerElapsed()
        {
            // Post-decrement tests the count before it drops, so a non-retriable command with a
            // count of 0 fails on its first timeout.
            if (mRemainingSendAttempts-- > 0)
            {
                Log.Write(
                    $"Retrying {mCommandValue} command to {mIdString} after {mResendCommandTimer.Interval:0.0} mSecs");

                try
                {
                    mCommand?.Invoke();
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }

                // Waits again for a reply to the resent command.
                mResendCommandTimer.Start();
            }
            else
            {
                // Captured before the pool task starts because FinishCommand may launch the next
                // queued command, which overwrites mFailureCallback.
                var failureCallback = mFailureCallback;
                System.Threading.Tasks.Task.Run(delegate
                {
                    failureCallback?.Invoke();
                });
                FinishCommand();
            }
        }
    }
}

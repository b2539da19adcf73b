using System;
using System.Threading;

namespace Common.Timers
{
    /// <summary>
    /// A timer whose elapsed callback runs on a thread-pool thread. Started with Start, stopped with
    /// Stop; Dispose stops it for good. An exception thrown by the callback is logged, not rethrown.
    /// </summary>
    public abstract class AbstractTimer : IDisposable
    {
        private readonly object mLock = new object();
        private readonly Action<AbstractTimer> mCallback;
        private Timer mTimer;
        private int mGeneration;

        /// <summary>Milliseconds from start to the first expiry, and between expiries where the timer repeats.</summary>
        public double Interval { get; private set; }

        /// <summary>True while the timer is counting toward an expiry.</summary>
        public bool Enabled { get; private set; }

        //---------------------------------------------------------------------------------------------
        protected AbstractTimer(Action<AbstractTimer> callback, int intervalMillisecs)
        {
            mCallback = callback;
            Interval = intervalMillisecs;
            mTimer = new Timer(OnTimerElapsed);
        }

        /// <summary>Whether the timer starts counting again after each expiry.</summary>
        protected abstract bool Repeats { get; }

        //---------------------------------------------------------------------------------------------
        public void Start()
        {
            Start((int)Interval);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts, or starts again, counting the given interval from now.</summary>
        public void Start(int intervalMillisecs)
        {
            lock (mLock)
            {
                if (mTimer == null)
                    return;
                Interval = intervalMillisecs;
                Enabled = true;
                mGeneration++;
                mTimer.Change(intervalMillisecs, Timeout.Infinite);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts counting the interval again from now, whether or not the timer was running.</summary>
        public void Reset()
        {
            Start();
        }

        //---------------------------------------------------------------------------------------------
        public void Reset(int intervalMillisecs)
        {
            Start(intervalMillisecs);
        }

        //---------------------------------------------------------------------------------------------
        public void Stop()
        {
            lock (mLock)
            {
                Enabled = false;
                mGeneration++;
                mTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Expires now, as if the interval had run out.</summary>
        public void ForceExpire()
        {
            int generation;
            lock (mLock)
            {
                if (mTimer == null)
                    return;
                generation = ++mGeneration;
                mTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            ThreadPool.QueueUserWorkItem(_ => Expire(generation));
        }

        //---------------------------------------------------------------------------------------------
        public void Dispose()
        {
            lock (mLock)
            {
                Enabled = false;
                mGeneration++;
                mTimer?.Dispose();
                mTimer = null;
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnTimerElapsed(object state)
        {
            int generation;
            lock (mLock)
                generation = mGeneration;
            Expire(generation);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the callback unless the timer was stopped or restarted since this expiry was due.</summary>
        private void Expire(int generation)
        {
            lock (mLock)
            {
                if (mTimer == null || generation != mGeneration)
                    return;
                Enabled = Repeats;
            }
            try
            {
                mCallback?.Invoke(this);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            lock (mLock)
            {
                // A repeating timer counts the next interval from the end of the callback, unless the
                // callback stopped, restarted or disposed it.
                if (Repeats && mTimer != null && generation == mGeneration)
                    mTimer.Change((int)Interval, Timeout.Infinite);
            }
        }
    }
}

using System;

namespace Common.Timers
{
    /// <summary>Expires once, an interval after each Start.</summary>
    public class OneShotTimer : AbstractTimer
    {
        //---------------------------------------------------------------------------------------------
        public OneShotTimer(Action callback, int timeoutMs)
            : base(timer => callback?.Invoke(), timeoutMs)
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The callback is handed the timer, e.g. to dispose it.</summary>
        public OneShotTimer(Action<AbstractTimer> callback, int timeoutMs)
            : base(callback, timeoutMs)
        {
        }

        protected override bool Repeats => false;
    }
}

using System;

namespace Common.Timers
{
    /// <summary>Expires once, an interval after each Start.</summary>
    public class OneShotTimer : AbstractTimer
    {
        //---------------------------------------------------------------------------------------------
        public OneShotTimer(Action callback, int intervalMillisecs)
            : base(timer => callback?.Invoke(), intervalMillisecs)
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The callback is handed the timer, e.g. to dispose it.</summary>
        public OneShotTimer(Action<AbstractTimer> callback, int intervalMillisecs)
            : base(callback, intervalMillisecs)
        {
        }

        protected override bool Repeats => false;
    }
}

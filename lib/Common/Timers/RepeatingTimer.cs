using System;

namespace Common.Timers
{
    /// <summary>Expires again and again, each interval counted from the end of the previous callback, until stopped.</summary>
    public class RepeatingTimer : AbstractTimer
    {
        //---------------------------------------------------------------------------------------------
        public RepeatingTimer(Action callback, int intervalMillisecs)
            : base(timer => callback?.Invoke(), intervalMillisecs)
        {
        }

        protected override bool Repeats => true;
    }
}

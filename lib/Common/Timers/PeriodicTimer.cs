using System;

namespace Common.Timers
{
    /// <summary>Expires every period until stopped, e.g. a once-a-second countdown.</summary>
    public class PeriodicTimer : RepeatingTimer
    {
        //---------------------------------------------------------------------------------------------
        public PeriodicTimer(Action callback, int periodMillisecs)
            : base(callback, periodMillisecs)
        {
        }
    }
}

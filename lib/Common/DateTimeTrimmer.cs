using System;

namespace Common
{
    /// <summary>Cuts the finer parts off a time, so that times written in different places (a file name, a log entry) compare equal.</summary>
    public static class DateTimeTrimmer
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The time with its fraction of a second dropped; its kind (UTC, local) is kept.</summary>
        public static DateTime TrimToSeconds(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, time.Kind);
        }
    }
}

using System;
using System.Linq;

namespace ToolControlSystem
{
    /// <summary>Working through the values of an enum.</summary>
    public static class EnumHelpers
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs <paramref name="action"/> on each value of the enum once, in the order of the
        /// values; names that share a value (aliases) count as one.
        /// </summary>
        public static void DoForAll<T>(Action<T> action) where T : struct, Enum
        {
            foreach (T value in Enum.GetValues(typeof(T)).Cast<T>().Distinct())
            {
                action(value);
            }
        }
    }
}

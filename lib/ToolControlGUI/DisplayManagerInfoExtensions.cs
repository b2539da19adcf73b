using System;

namespace ToolControlGUI
{
    /// <summary>Helpers on a display.</summary>
    public static class DisplayManagerInfoExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The display's identifier with the current local time, to stamp shown output
        /// ("Z99AA000 2024-05-08 14:03:12").
        /// </summary>
        public static string IdAndTimeStamp(this IDisplayManagerInfo info)
        {
            return $"{info?.SystemIdentifier} {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        }
    }
}

using System;
using System.Threading.Tasks;
using Common;

namespace ToolControlGUI
{
    /// <summary>
    /// Runs work off the calling thread for the screens and the hardware layers.
    /// </summary>
    public static class ThreadHelper
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the action on a worker thread; an exception it throws is logged.</summary>
        public static Task BackgroundTaskWithExceptionLoggingAsync(Action action)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            });
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace Common
{
    /// <summary>
    /// Keeps the display on and the system awake while the program runs (a device screen must not
    /// blank or sleep). On Windows this is SetThreadExecutionState; elsewhere there is no such call
    /// and KeepAlive does nothing but log.
    /// </summary>
    public static class KeepAliveHelper
    {
        [Flags]
        private enum ExecutionState : uint
        {
            SystemRequired = 0x00000001,
            DisplayRequired = 0x00000002,
            Continuous = 0x80000000
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState state);

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Asks Windows to keep the display and the system on for as long as the calling thread
        /// runs (the request is continuous, so one call from the UI thread is enough).
        /// </summary>
        public static void KeepAlive()
        {
            try
            {
                ExecutionState previous = SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.DisplayRequired);
                if (previous == 0)
                {
                    Log.Write(Log.Type.Warning, $"SetThreadExecutionState failed with error {Marshal.GetLastWin32Error()}");
                }
                else
                {
                    Log.Write("Display and system kept awake");
                }
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                Log.Write(Log.Type.Info, $"Keep-alive is not available on this system: {ex.Message}");
            }
        }
    }
}

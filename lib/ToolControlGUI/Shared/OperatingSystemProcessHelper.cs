using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Starts the Windows programs the device's menus offer (Explorer, Task Manager, control panel
    /// applets, DeviceConfig.exe, netsh, …), normally or elevated ("runas", which shows the Windows
    /// administrator prompt), and brings the started program's window in front of the device's
    /// full-screen window. A program that cannot be started throws a <see cref="ToolControlException"/>
    /// with the caller's condition location: <see cref="ConditionCodes.FileNotFound"/> when it does
    /// not exist, <see cref="ConditionCodes.UserCanceled"/> when the administrator prompt was
    /// declined, else <see cref="ConditionCodes.GeneralError"/>.
    /// </summary>
    public static class OperatingSystemProcessHelper
    {
        /// <summary>How long a started program is given to show its window before it is brought to the front.</summary>
        private const int INPUT_IDLE_TIMEOUT_MS = 5000;

        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_CANCELLED = 1223;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The start information of an elevated run of the program: through the shell with the
        /// "runas" verb, in the window state given.
        /// </summary>
        public static ProcessStartInfo CreateElevatedProcessStartInfo(string fileName, string arguments = null,
            ProcessWindowStyle windowState = ProcessWindowStyle.Normal)
        {
            return new ProcessStartInfo(fileName, arguments ?? string.Empty)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = windowState
            };
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the program elevated, e.g. DeviceConfig.exe with the setting to change. With
        /// <paramref name="waitForExit"/> the call returns once the program has ended (the change is
        /// made); else once it has started.
        /// </summary>
        public static void LaunchElevatedProcess(string fileName, string arguments = null, bool waitForExit = false,
            ProcessWindowStyle windowState = ProcessWindowStyle.Normal)
        {
            ProcessStartInfo startInfo = CreateElevatedProcessStartInfo(fileName, arguments, windowState);
            LaunchProcessInBringToTopMode(ConditionLocations.StartTool, () => Process.Start(startInfo), waitForExit);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the program as the current user, through the shell, and brings it to the front.</summary>
        public static void LaunchNormalProcess(string fileName, string arguments = null)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments ?? string.Empty) { UseShellExecute = true };
            LaunchProcessInBringToTopMode(ConditionLocations.StartTool, () => Process.Start(startInfo), false);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts the program described and brings its window to the front; returns once it has started.</summary>
        public static void LaunchProcessInBringToTopMode(ProcessStartInfo startInfo, ConditionLocations location)
        {
            LaunchProcessInBringToTopMode(location, () => Process.Start(startInfo), false);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Opens the file (e.g. a log file) with the program Windows associates with its kind, and
        /// brings that program to the front.
        /// </summary>
        public static void LaunchProcessInBringToTopMode(ConditionLocations location, string path)
        {
            var startInfo = new ProcessStartInfo(path) { UseShellExecute = true };
            LaunchProcessInBringToTopMode(location, () => Process.Start(startInfo), false);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Starts a program through <paramref name="startProcess"/> and brings its window to the
        /// front. By default the call returns once the program has ended, so what it wrote (e.g. the
        /// profiles netsh exports) can be read next; with <paramref name="waitForExit"/> false, once
        /// it has started. A start that hands the work to a program already running (no process
        /// returned) counts as started.
        /// </summary>
        public static void LaunchProcessInBringToTopMode(ConditionLocations location, Func<Process> startProcess, bool waitForExit = true)
        {
            Process process;
            try
            {
                process = startProcess();
            }
            catch (Win32Exception ex)
            {
                Log.Write(Log.Type.ERROR, $"Could not start the program ({location}): {ex.Message}");
                throw new ToolControlException(new ConditionInfo(GetConditionCode(ex), location, ex.Message), ex);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException || ex is PlatformNotSupportedException)
            {
                Log.Write(Log.Type.ERROR, $"Could not start the program ({location}): {ex.Message}");
                throw new ToolControlException(new ConditionInfo(ConditionCodes.GeneralError, location, ex.Message), ex);
            }

            if (process == null)
            {
                Log.Write($"Program handed to a running instance ({location})");
                return;
            }

            using (process)
            {
                Log.Write($"Started {SafeName(process)} ({location})");
                BringToTop(process);
                if (waitForExit)
                {
                    process.WaitForExit();
                    Log.Write($"Program ended with exit code {process.ExitCode} ({location})");
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The condition a failed start reports: a missing program, a declined administrator prompt, or else a general error.</summary>
        private static ConditionCodes GetConditionCode(Win32Exception ex)
        {
            switch (ex.NativeErrorCode)
            {
                case ERROR_FILE_NOT_FOUND:
                case ERROR_PATH_NOT_FOUND:
                    return ConditionCodes.FileNotFound;
                case ERROR_CANCELLED:
                    return ConditionCodes.UserCanceled;
                default:
                    return ConditionCodes.GeneralError;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Waits (a few seconds at most) for the program to show its window and makes it the
        /// foreground window. A program without a window (hidden, a console tool, or one that has
        /// already ended) is left as it is.
        /// </summary>
        private static void BringToTop(Process process)
        {
            try
            {
                if (process.HasExited)
                {
                    return;
                }
                process.WaitForInputIdle(INPUT_IDLE_TIMEOUT_MS);
                process.Refresh();
                IntPtr window = process.MainWindowHandle;
                if (window != IntPtr.Zero && !SetForegroundWindow(window))
                {
                    Log.Write(Log.Type.Warning, $"Could not bring {SafeName(process)} to the front");
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception || ex is NotSupportedException
                                       || ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // No window to bring forward (no message loop, already ended, or not on Windows).
                Log.Write($"No window to bring to the front: {ex.Message}");
            }
        }

        //---------------------------------------------------------------------------------------------
        private static string SafeName(Process process)
        {
            try
            {
                return process.ProcessName;
            }
            catch (InvalidOperationException)
            {
                return $"process {process.Id}";
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Common
{
    /// <summary>
    /// Runs a command line program of the operating system without a window and collects what it
    /// prints. A program that does not exist (e.g. a Windows tool on Linux) throws
    /// Win32Exception from Run.
    /// </summary>
    internal static class ExternalProgram
    {
        /// <summary>What a finished (or timed out) run left behind.</summary>
        internal class Result
        {
            public int? ExitCode;
            public string Output;
            public string Error;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the program and waits up to timeoutMs for it; a program still running then is
        /// killed and its ExitCode is null.
        /// </summary>
        internal static Result Run(string fileName, string arguments, int timeoutMs)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read at once so that neither pipe can fill and stall the program.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();

                var result = new Result();
                if (process.WaitForExit(timeoutMs))
                {
                    result.ExitCode = process.ExitCode;
                }
                else
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // it ended meanwhile
                    }
                }

                result.Output = output.Wait(timeoutMs) ? output.Result : string.Empty;
                result.Error = error.Wait(timeoutMs) ? error.Result : string.Empty;
                return result;
            }
        }
    }
}

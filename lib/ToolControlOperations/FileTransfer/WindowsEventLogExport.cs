using System;
using System.ComponentModel;
using System.IO;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlOperations.FileTransfer
{
    /// <summary>
    /// Exports the Windows event logs with "wevtutil epl &lt;log&gt; &lt;file&gt; /ow:true" into the
    /// folder of FileTypes.WindowsEventLogBackup, one file a log named
    /// "&lt;serial number&gt;_&lt;log&gt;.evtx" (e.g. "T16HA042_System.evtx"; "NoSerialNumber_System.evtx"
    /// before the device has one). Each export replaces the previous file of that log. Where
    /// wevtutil does not exist (not Windows) the export is logged and skipped, not thrown.
    /// </summary>
    public static class WindowsEventLogExport
    {
        private const string EXPORT_PROGRAM = "wevtutil";
        private const int EXPORT_TIMEOUT_MS = 120000;
        private const string NO_SERIAL_NUMBER = "NoSerialNumber";

        //---------------------------------------------------------------------------------------------
        /// <summary>Exports every log of WindowsEventLogTypes; a log that fails to export does not stop the others.</summary>
        public static void BackupAllWindowsEventLogs(string serialNumber)
        {
            foreach (WindowsEventLogTypes log in Enum.GetValues(typeof(WindowsEventLogTypes)))
            {
                if (!Export(serialNumber, log))
                {
                    // No exporter on this system: the other logs would fail the same way.
                    return;
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Exports one log.</summary>
        public static void BackupSingleWindowsEventLog(string serialNumber, WindowsEventLogTypes log)
        {
            Export(serialNumber, log);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Exports the log; false when wevtutil cannot be run at all.</summary>
        private static bool Export(string serialNumber, WindowsEventLogTypes log)
        {
            var locator = new FileTypesLocator(FileTypes.WindowsEventLogBackup, false);
            locator.CreateDirectoryIfDoesNotExist();
            string file = Path.Combine(locator.Directory, $"{(string.IsNullOrEmpty(serialNumber) ? NO_SERIAL_NUMBER : serialNumber)}_{log}.evtx");

            ExternalProgram.Result result;
            try
            {
                result = ExternalProgram.Run(EXPORT_PROGRAM, $"epl {log} \"{file}\" /ow:true", EXPORT_TIMEOUT_MS);
            }
            catch (Win32Exception ex)
            {
                Log.Write(Log.Type.Warning, $"Windows event logs not exported: {EXPORT_PROGRAM} could not run ({ex.Message})");
                return false;
            }

            if (result.ExitCode == 0)
            {
                Log.Write($"Exported the {log} event log to {file}");
            }
            else if (result.ExitCode is null)
            {
                Log.Write(Log.Type.Error, $"Exporting the {log} event log did not finish within {EXPORT_TIMEOUT_MS / 1000} s");
            }
            else
            {
                Log.Write(Log.Type.Error, $"Exporting the {log} event log failed with code {result.ExitCode}: {result.Error}{result.Output}");
            }
            return true;
        }
    }
}

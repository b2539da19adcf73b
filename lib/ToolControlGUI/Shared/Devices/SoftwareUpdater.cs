using System;
using System.Diagnostics;
using System.IO;
using Common;
using ToolControlGUI.Shared.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared.Devices
{
    /// <summary>
    /// Starts the installation of the software update that <see cref="UpdateFileGetter"/>
    /// downloaded for the kind of program, as the program ends: an MSI package through msiexec,
    /// an installer executable directly, both without a user interface. The installer restarts
    /// Windows afterwards when asked to.
    /// </summary>
    public static class SoftwareUpdater
    {
        private static readonly byte[] MsiSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        private static readonly byte[] ExeSignature = { (byte)'M', (byte)'Z' };

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Starts the installer of the downloaded update; throws a ToolControlException when no
        /// update was downloaded or it is neither an MSI package nor an executable.
        /// </summary>
        /// <param name="guiType">The kind of program, whose update file is installed.</param>
        /// <param name="restartOperatingSystem">Whether Windows restarts once the update is installed.</param>
        public static void Launch(GuiTypes guiType, bool restartOperatingSystem)
        {
            string path = UpdateFileGetter.GetUpdateFilePath(guiType.GetUpdateFileType());
            ProcessStartInfo startInfo = GetInstallerStartInfo(path, restartOperatingSystem);
            Log.Write($"Starting software update: {startInfo.FileName} {startInfo.Arguments}");
            Log.Flush();
            Process.Start(startInfo);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>How the update file at the path is installed.</summary>
        public static ProcessStartInfo GetInstallerStartInfo(string path, bool restartOperatingSystem)
        {
            if (!File.Exists(path))
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.FileNotFound, ConditionLocations.ServiceConnection,
                                                                 "No software update at " + path));
            }
            byte[] header = new byte[MsiSignature.Length];
            using (FileStream file = File.OpenRead(path))
            {
                file.Read(header, 0, header.Length);
            }

            if (StartsWith(header, MsiSignature))
            {
                string restart = restartOperatingSystem ? "/forcerestart" : "/norestart";
                return new ProcessStartInfo("msiexec.exe", $"/i \"{path}\" /qn {restart}") { UseShellExecute = true };
            }
            if (StartsWith(header, ExeSignature))
            {
                string restart = restartOperatingSystem ? "/forcerestart" : "/norestart";
                return new ProcessStartInfo(path, $"/quiet {restart}") { UseShellExecute = true };
            }
            throw new ToolControlException(new ConditionInfo(ConditionCodes.FileInvalid, ConditionLocations.ServiceConnection,
                                                             "The software update is not an installer: " + path));
        }

        //---------------------------------------------------------------------------------------------
        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            if (data.Length < prefix.Length)
            {
                return false;
            }
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}

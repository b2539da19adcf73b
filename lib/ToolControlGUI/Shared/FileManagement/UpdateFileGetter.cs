using System;
using System.IO;
using Common;
using ToolControlGUI.ServiceInterface;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Shared.FileManagement
{
    /// <summary>
    /// Downloads the program's software update (the installer package the service holds for this
    /// kind of program) from the service's file channel to the update's place, where the updater
    /// takes it at the next restart.
    /// </summary>
    public class UpdateFileGetter
    {
        private readonly FileTypes mUpdateFileType;
        private readonly IFileStreamService mStreamService;

        //---------------------------------------------------------------------------------------------
        /// <param name="updateFileType">The kind of update file (GuiTypes.GetUpdateFileType).</param>
        /// <param name="streamService">The service's file channel.</param>
        public UpdateFileGetter(FileTypes updateFileType, IFileStreamService streamService)
        {
            mUpdateFileType = updateFileType;
            mStreamService = streamService;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Where the update of that kind is kept: the kind's file, or "(kind).update" in its folder.</summary>
        public static string GetUpdateFilePath(FileTypes updateFileType)
        {
            var locator = new FileTypesLocator(updateFileType);
            return Path.Combine(locator.Directory, locator.FileName ?? updateFileType + ".update");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Downloads the update to a temporary file and, once whole, moves it over the previous
        /// one; throws a ToolControlException when there is no channel or the service sends
        /// nothing, and the service's condition when it faults.
        /// </summary>
        public void Execute()
        {
            if (mStreamService == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.HandleProxyNotAvailable, ConditionLocations.ServiceConnection,
                                                                 "No file channel for the software update"));
            }
            string path = GetUpdateFilePath(mUpdateFileType);
            string temporaryPath = path + ".download";
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            long length = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
            {
                using (Stream stream = mStreamService.PullFile(new WcfFileTransferRequest { Type = mUpdateFileType, DownloadFromService = true }))
                {
                    if (stream == null)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.FileDoesNotExist, ConditionLocations.ServiceConnection,
                                                                         $"The service has no {mUpdateFileType}"));
                    }
                    using (var file = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(file);
                        return file.Length;
                    }
                }
            });

            File.Copy(temporaryPath, path, true);
            File.Delete(temporaryPath);
            Log.Write($"Software update {mUpdateFileType} downloaded to {path} ({length} bytes)");
        }
    }
}

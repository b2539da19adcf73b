using System;
using System.Configuration;
using System.IO;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.FileTransfer
{
    /// <summary>
    /// Where each kind of file of the device lives: one folder a kind under the program data folder,
    /// and a fixed name for the kinds that are single files.
    /// </summary>
    public class FileTypesLocator
    {
        private const string PROGRAM_DATA_FOLDER = "ToolControl";
        private const string OVERRIDE_SETTING = "ProgramDataFolderOverride";

        /// <summary>A folder that replaces the standard program data folder, e.g. for a simulator run or a test.</summary>
        public static string ProgramDataFolderOverride { get; set; }

        public string Directory { get; }
        public string FileName { get; }
        public string FullPath => Path.Combine(Directory, FileName ?? string.Empty);

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Sets the device's program data folder: the override (from the property or the
        /// ProgramDataFolderOverride app setting) or the standard one, created if missing.
        /// </summary>
        public static void ConfigForDevice()
        {
            ProgramDataFolderOverride ??= ConfigurationManager.AppSettings[OVERRIDE_SETTING];
            try
            {
                System.IO.Directory.CreateDirectory(ProgramDataFolder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.AccessFilesystemFailed, ConditionLocations.EnvironmentInitFailed, ex.Message), ex);
            }
        }

        //---------------------------------------------------------------------------------------------
        public FileTypesLocator(FileTypes type, bool doesNotReplicateUsingKeepouts = true)
            : this(new WcfFileTransferRequest { Type = type }, null, doesNotReplicateUsingKeepouts)
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The request's own file name wins over the kind's fixed name; a kind of file kept once per
        /// device and index (drawer, camera, …) is named "serial_index" with the kind's extension
        /// (a Windows event log export "serial_log", e.g. "T16HA042_System.evtx").
        /// A local file server path replaces the program data folder.
        /// </summary>
        public FileTypesLocator(WcfFileTransferRequest request, string localFileServerPath = null, bool doesNotReplicateUsingKeepouts = true)
        {
            (string folder, string fileName, string extension) = Locate(request.Type);
            Directory = Path.Combine(localFileServerPath ?? ProgramDataFolder, folder);
            if (!string.IsNullOrEmpty(request.FileName))
                FileName = request.FileName;
            else if (fileName != null)
                FileName = fileName;
            else if (!string.IsNullOrEmpty(request.SerialNumber))
                FileName = $"{request.SerialNumber}_{IndexName(request)}{extension}";
        }

        //---------------------------------------------------------------------------------------------
        public void CreateDirectoryIfDoesNotExist()
        {
            System.IO.Directory.CreateDirectory(Directory);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Deletes the files of the folder whose names match <paramref name="searchPattern"/> (e.g.
        /// "*.xml"), not those of its subfolders; a folder that does not exist holds nothing to delete.
        /// </summary>
        public void DeleteFilesInDirectory(string searchPattern)
        {
            if (!System.IO.Directory.Exists(Directory))
            {
                return;
            }
            foreach (string file in System.IO.Directory.GetFiles(Directory, searchPattern, SearchOption.TopDirectoryOnly))
            {
                File.Delete(file);
            }
        }

        //---------------------------------------------------------------------------------------------
        private static string ProgramDataFolder =>
            ProgramDataFolderOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PROGRAM_DATA_FOLDER);

        //---------------------------------------------------------------------------------------------
        /// <summary>The index part of a per-device file name: the log's name for a Windows event log export, else the number.</summary>
        private static string IndexName(WcfFileTransferRequest request)
        {
            return request.Type == FileTypes.DeviceTransactionBackup || request.Type == FileTypes.WindowsEventLogBackup
                ? ((WindowsEventLogTypes)request.TypeIndex).ToString()
                : request.TypeIndex.ToString();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The folder of a kind of file, its name where the kind is one file, and the extension of
        /// the files kept per device and index.
        /// </summary>
        private static (string folder, string fileName, string extension) Locate(FileTypes type)
        {
            switch (type)
            {
                case FileTypes.Log: return ("Logs", null, ".log");
                case FileTypes.SQLite: return ("Database", null, null);
                case FileTypes.DeviceConfigOverride: return ("Config", "DeviceConfigOverride.xml", null);
                case FileTypes.ToolKioskHwPreferences: return ("Config", null, ".json");
                case FileTypes.FirmwareVersionsFile: return ("Firmware", "FirmwareVersions.xml", null);
                case FileTypes.FileType_LockBoardApplication: return ("Firmware", "LockBoard.s19", null);
                case FileTypes.CameraFirmware: return ("Firmware", "Camera.s19", null);
                case FileTypes.BatteryControlBootloader: return ("Firmware", "BatteryControl.s19", null);
                case FileTypes.CameraCalibration: return ("Calibration", null, ".xml");
                case FileTypes.TcmsLicense: return ("License", "TcmsLicense.lic", null);
                case FileTypes.DeviceKey: return ("DeviceKey", "DeviceKey.key", null);
                case FileTypes.DeviceTransactionBackup:
                case FileTypes.WindowsEventLogBackup:
                    // The device's transaction backup is its Windows event log export (WindowsEventLogExport).
                    return (nameof(FileTypes.WindowsEventLogBackup), null, ".evtx");
                case FileTypes.DrawerImage:
                case FileTypes.WrongToolImage:
                case FileTypes.ToolboxTrainingImage:
                case FileTypes.ArchiveImages:
                    return (type.ToString(), null, ".jpg");
                case FileTypes.ftFoam:
                case FileTypes.ftFoamNew:
                case FileTypes.ftFoamOriginal:
                case FileTypes.FoamFile:
                case FileTypes.DrawerFoam:
                case FileTypes.AlignedFoamFile:
                case FileTypes.UnalignedFoamFile:
                    return (type.ToString(), null, ".foam");
                default: return (type.ToString(), null, null);
            }
        }
    }
}

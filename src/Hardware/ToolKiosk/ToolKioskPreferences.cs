/*
 * Saves, loads and deletes a device's tool kiosk hardware preferences as a JSON file.
 * FileTypesLocator finds the file from the serial number and the ToolKioskHwPreferences file type.
 * LoadFromFile throws ToolControlException with InvalidPath when the file is missing and with
 * FileParseError when deserialization fails. The public constructor records the serial number, the
 * setup and a UTC timestamp, and the private parameterless constructor is the one deserialization
 * uses.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;
using ToolControlSystem.Wcf;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Newtonsoft.Json;
using Common;

namespace ToolControlDevice.Hardware.ToolKiosk
{
    [Serializable]
    public class ToolKioskPreferences
    {
        public void WriteToFile()
        {
            FileTypesLocator locator = GetLocator(this.SerialNumber);
            // File.WriteAllText throws if the folder is missing, so the directory is created
            // first.
            locator.CreateDirectoryIfDoesNotExist();
            // The whole object goes out as single-line JSON holding its public properties:
            // SerialNumber, TimeStamp and FxConfig.
            File.WriteAllText(locator.FullPath, JsonConvert.SerializeObject(this, Formatting.None));
        }

        public static ToolKioskPreferences LoadFromFile(string serialNumber)
        {
            FileTypesLocator locator = GetLocator(serialNumber);
            ToolKioskPreferences data;

            if (File.Exists(locator.FullPath))
            {
                try
                {
                    data = JsonConvert.DeserializeObject<ToolKioskPreferences>(File.ReadAllText(locator.FullPath));
                }
                catch (Exception e)
                {
                    Log.Write(e.Message);
                    // The original exception is replaced by a condition code, so its message
                    // survives only in the log.
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.FileParseError, ConditionLocations.JsonFileParse));
                }
            }
            else
            {
                // A missing file is treated as an error rather than yielding defaults, so callers
                // must handle the exception on a first run.
                throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidPath, ConditionLocations.JsonFileParse));
            }

            return data;
        }

        public static void DeleteFile(string serialNumber)
        {
            FileTypesLocator locator = GetLocator(serialNumber);
            File.Delete(locator.FullPath);
        }

        private static FileTypesLocator GetLocator(string serialNumber)
        {
            WcfFileTransferRequest fileTransferRequest = new WcfFileTransferRequest()
            {
                Type = FileTypes.ToolKioskHwPreferences,
                SerialNumber = serialNumber
            };
            // Write, load and delete all build the same request here, so for a given serial number
            // they resolve to the same path.
            FileTypesLocator locator = new FileTypesLocator(fileTransferRequest, null, false);
            return locator;
        }

        public ToolKioskPreferences(string deviceSerialNumber, FxSetupInfo fxConfig)
        {
            SerialNumber = deviceSerialNumber;
            // A null setup becomes an empty FxSetupInfo, but objects loaded from JSON can still
            // carry a null FxConfig.
            FxConfig = fxConfig ?? new FxSetupInfo();
            // With the invariant culture the separators are always '/' and ':', and HH gives a
            // 24-hour clock.
            TimeStamp = DateTime.UtcNow.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        // This is for JSON parsing
        private ToolKioskPreferences()
        {
        }

        public string SerialNumber { get; set; }
        public string TimeStamp { get; set; }
        public FxSetupInfo FxConfig { get; set; }

        public string LogInfo()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("ToolKioskPreferences SerialNumber = " + this.SerialNumber + " TimeStamp = " + this.TimeStamp);
            // A null FxConfig, which is possible after deserialization, is printed as "null".
            builder.AppendLine("FxConfig: " + (this.FxConfig?.LogInfo() ?? "null"));
            return builder.ToString();
        }
    }
}

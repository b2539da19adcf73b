/*
 * Holds one camera device's calibration records together with its serial number, device name and a
 * UTC timestamp. It saves and loads them as JSON at a path that the file locator derives from the
 * serial number. Writing creates the directory first and overwrites any existing file. Loading
 * returns null when no file exists, and logs any read or parse failure before rethrowing it as a
 * ToolControlException.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using ToolControlSystem;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.CameraBoard
{
    [Serializable]
    public class CameraCalibrationSet
    {
        public string SerialNumber { get; set; }

        public string DeviceName { get; set; }

        /// <summary>
        /// Set once at construction as month/day/year and 24-hour time in UTC, formatted with the
        /// invariant culture so the text does not depend on the machine's locale.
        /// </summary>
        public string TimeStamp { get; set; }

        public CameraCalibrationData[] CalData { get; set; }

        public CameraCalibrationSet(string serialNumber, string deviceName, IEnumerable<CameraCalibrationData> calData)
        {
            SerialNumber = serialNumber;
            DeviceName = deviceName;
            TimeStamp = DateTime.UtcNow.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            // The incoming sequence is materialized once into an array, which is the form that
            // gets serialized.
            CalData = calData.ToArray();
        }

        private CameraCalibrationSet()
        {

        }

        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("CameraCalibrationSet: ");
            sb.Append("SerialNumber: " + SerialNumber + "; ");
            sb.Append("DeviceName: " + DeviceName + "; ");
            sb.Append("TimeStamp: " + TimeStamp + ";\n");

            sb.Append(CameraCalibrationData.LogInfo(CalData));

            return sb.ToString();
        }

        public void WriteToFile()
        {
            // Writing, loading and deleting all go through GetLocator, so the three operations
            // agree on the path for a serial number.
            var calLocator = GetLocator(SerialNumber);

            calLocator.CreateDirectoryIfDoesNotExist();

            File.WriteAllText(calLocator.FullPath, JsonConvert.SerializeObject(this));
        }

        public static CameraCalibrationSet LoadFromFile(string serialNumber)
        {
            var calLocator = GetLocator(serialNumber);

            CameraCalibrationSet ret;
            // A missing file is not an error: callers get null and must handle it.
            if (File.Exists(calLocator.FullPath))
            {
                try
                {
                    ret = JsonConvert.DeserializeObject<CameraCalibrationSet>(File.ReadAllText(calLocator.FullPath));

                }
                catch (Exception e)
                {
                    Log.Write(e);
                    // The original exception is only logged; callers see an ApplicationError
                    // condition located at the calibration-set load.
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.ApplicationError, ConditionLocations.CameraCalibrationSetLoadFromFile));
                }
            }
            else
            {
                return null;
            }

            return ret;
        }

        public static void DeleteFile(string serialNumber)
        {
            // File.Delete raises no error when the file itself is absent.
            File.Delete(GetLocator(serialNumber).FullPath);
        }

        private static FileTypesLocator GetLocator(string serialNumber)
        {
            return new FileTypesLocator(new WcfFileTransferRequest() { Type = FileTypes.CameraCalibration, SerialNumber = serialNumber });
        }
    }
}

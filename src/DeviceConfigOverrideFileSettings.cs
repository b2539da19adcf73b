/*
 * Holds optional per-device overrides read from an XML file at the DeviceConfigOverride location.
 * GetFromFile returns a new instance with default values when the file is absent or when reading
 * it throws, so a missing or broken file silently means no overrides.
 */
using System;
using System.IO;
using Common;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Enums;

namespace ToolControlDevice {
    //---------------------------------------------------------------------------------------------------------------
    [Serializable]
    public class DeviceConfigOverrideFileSettings {
        //---------------------------------------------------------------------------------------------------------------
        public bool SkipDeviceHardDriveCacheSettingsCheck {
            get;
            set;
        }

        //---------------------------------------------------------------------------------------------------------------
        public string LogInfo() => $"SkipDeviceHardDriveCacheSettingsCheck: {SkipDeviceHardDriveCacheSettingsCheck}";

        //---------------------------------------------------------------------------------------------------------------
        public static DeviceConfigOverrideFileSettings GetFromFile() {
            try {
                string path = new FileTypesLocator(FileTypes.DeviceConfigOverride, false)
                    .FullPath;
                // A warning is logged only when the file exists, so the log shows when overrides
                // are in effect.
                if (File.Exists(path)) {
                    Log.Write(Log.Type.Warning, "Loading device config override from file");
                    return XmlReaderSafe.ReadFromXmlFile<DeviceConfigOverrideFileSettings>(path);
                }
            } catch (Exception ex) {
                // Only the message is logged; locator, missing-path and parse failures all end in
                // the default instance below.
                Log.Write(ex.Message);
                // not found or bad read
            }
            //return empty object as default
            return new DeviceConfigOverrideFileSettings();
        }
    }
}

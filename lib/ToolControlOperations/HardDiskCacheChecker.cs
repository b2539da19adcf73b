using System;
using System.Collections.Generic;
using System.Management;
using Common;
using Microsoft.Win32;

namespace ToolControlOperations
{
    /// <summary>
    /// Checks that Windows write caching is off on the device's fixed disks, so that data the
    /// program has written (the device database above all) is on the disk when the power goes.
    /// The disks come from WMI (Win32_DiskDrive); the setting is the disk's UserWriteCacheSetting
    /// under HKLM\SYSTEM\CurrentControlSet\Enum\&lt;device&gt;\Device Parameters\Disk (0 = off;
    /// a disk without the value uses its own default, which is on). DeviceConfig.exe -disk changes it.
    /// </summary>
    public static class HardDiskCacheChecker
    {
        private const string FIXED_DISK_MEDIA = "Fixed hard disk media";
        private const string ENUM_KEY = @"SYSTEM\CurrentControlSet\Enum\";
        private const string DISK_PARAMETERS_KEY = @"\Device Parameters\Disk";
        private const string WRITE_CACHE_VALUE = "UserWriteCacheSetting";

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True when write caching is off on every fixed disk; false when it is on (or left at the
        /// disk's default) on one of them; null when the disks or their settings cannot be read
        /// (WMI or the registry failing, no fixed disk found, not Windows).
        /// </summary>
        public static bool? CheckForCorrectHardDiskWriteCacheSettings()
        {
            try
            {
                List<string> disks = GetFixedDiskDeviceIds();
                if (disks.Count == 0)
                {
                    Log.Write(Log.Type.Warning, "No fixed disk found to check the write cache setting of");
                    return null;
                }

                bool allOff = true;
                foreach (string deviceId in disks)
                {
                    string setting = RegistryHelper.GetRegistryValue(RegistryHive.LocalMachine, ENUM_KEY + deviceId + DISK_PARAMETERS_KEY, WRITE_CACHE_VALUE);
                    bool isOff = setting != null && int.TryParse(setting, out int value) && value == 0;
                    Log.Write($"Disk {deviceId}: {WRITE_CACHE_VALUE}={setting ?? "(not set)"}, write cache {(isOff ? "off" : "on")}");
                    allOff &= isOff;
                }
                return allOff;
            }
            catch (Exception ex)
            {
                // Any failure of WMI or the registry means the setting is unknown, not wrong.
                Log.Write(Log.Type.Warning, $"Could not check the hard disk write cache settings: {ex.Message}");
                return null;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The Plug and Play device ids of the fixed disks.</summary>
        private static List<string> GetFixedDiskDeviceIds()
        {
            var ids = new List<string>();
            using (var searcher = new ManagementObjectSearcher("SELECT PNPDeviceID, MediaType FROM Win32_DiskDrive"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject disk in results)
                {
                    using (disk)
                    {
                        string id = disk["PNPDeviceID"]?.ToString();
                        string media = disk["MediaType"]?.ToString();
                        if (!string.IsNullOrEmpty(id) && string.Equals(media, FIXED_DISK_MEDIA, StringComparison.OrdinalIgnoreCase))
                        {
                            ids.Add(id);
                        }
                    }
                }
            }
            return ids;
        }
    }
}

using System;
using System.Management;

namespace Common.Hardware
{
    /// <summary>Reads a property of this machine's hardware through WMI (Windows only).</summary>
    public static class WmiHelper
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The first non-empty value of <paramref name="property"/> of the Win32 class
        /// <paramref name="wmiClass"/> ("BaseBoard" or "Win32_BaseBoard" both name Win32_BaseBoard),
        /// trimmed; null when no instance has one. Throws when WMI cannot be queried.
        /// </summary>
        public static string RunQuery(string wmiClass, string property)
        {
            if (string.IsNullOrWhiteSpace(wmiClass) || string.IsNullOrWhiteSpace(property))
            {
                throw new ArgumentException("A WMI class and property are needed");
            }

            string className = wmiClass.StartsWith("Win32_", StringComparison.OrdinalIgnoreCase) ? wmiClass : "Win32_" + wmiClass;
            using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementBaseObject result in results)
                {
                    using (result)
                    {
                        string value = result[property]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }
            }

            return null;
        }
    }
}

using Microsoft.Win32;

namespace Common
{
    /// <summary>Reads values from the Windows registry.</summary>
    public static class RegistryHelper
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The value (as text) of <paramref name="name"/> ("" for the key's default value) in the
        /// key <paramref name="path"/> of the hive; null when the key or value does not exist.
        /// </summary>
        public static string GetRegistryValue(RegistryHive hive, string path, string name)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey key = baseKey.OpenSubKey(path))
            {
                return key?.GetValue(name)?.ToString();
            }
        }
    }
}

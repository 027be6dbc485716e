/*
 * Reads and writes registry values under a base hive opened in the view matching the operating
 * system's bitness, so a 32-bit process on a 64-bit system still reaches the 64-bit keys.
 */
using System;
using Microsoft.Win32;


namespace DORMELIA.PlatformServices
{
    public static class RegistryHandler
    {
        public static object GetRegistryValue(RegistryHive hive, string subKey, string name)
        {
            using (RegistryKey baseKey = OpenRegistryKey(hive))
                return GetRegistryValue(baseKey, subKey, name);
        }

        /// <summary>
        /// Returns null when the subkey or the value name does not exist; the subkey is opened
        /// read-only and closed after the read.
        /// </summary>
        public static object GetRegistryValue(RegistryKey parentKey, string subKey, string name)
        {
            object result = null;
            RegistryKey key = parentKey.OpenSubKey(subKey);
            if (null != key)
            {
                result = key.GetValue(name);
                key.Close();
            }

            return result;
        }

        public static RegistryKey OpenRegistryKey(RegistryHive hive)
        {
            RegistryKey key;
            if (Environment.Is64BitOperatingSystem)
                key = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            else
                key = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);

            return key;
        }

        public static void SetRegistryValue(RegistryHive hive, string subKey, string name, object value)
        {
            using (RegistryKey baseKey = OpenRegistryKey(hive))
                SetRegistryValue(baseKey, subKey, name, value);
        }

        public static void SetRegistryValue(RegistryKey parentKey, string subKey, string name, object value)
        {
            // CreateSubKey opens the subkey for writing and creates it, with any missing parents,
            // first, so a missing path is created rather than rejected.
            using (RegistryKey key = parentKey.CreateSubKey(subKey))
                key.SetValue(name, value);
        }

    }
}

/*
 * Stores and reads the pipe name under one subkey of the current user's hive. Both methods log and
 * swallow exceptions: the setter then returns false and the getter returns its argument.
 */
using System;
using Microsoft.Win32;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// Keeps the pipe name in the current user's registry, where clients look it up
    /// </summary>
    public class RegistryManager
    {
        private const string KeyPath = @"Software\Evritra\Voice";
        private const string NamedPipeNameValue = "NamedPipeName";

        public static bool SetNamedpipeName(string name)
        {
            try
            {
                // CreateSubKey opens the key or creates it if absent, so the first write works on
                // a fresh profile.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
                {
                    key.SetValue(NamedPipeNameValue, name);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("RegistryManager", "SetNamedpipeName", "Exception : " + e.Message);
                return false;
            }
        }

        /// <returns>the stored name, or current when none can be read</returns>
        public static string GetNamedpipeName(string current)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    // A missing key gives null through ?. and a non-string value gives null
                    // through as, so both fall back to current; GetNamedpipeName(null) returns
                    // null when nothing is stored.
                    return (key?.GetValue(NamedPipeNameValue) as string) ?? current;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("RegistryManager", "GetNamedpipeName", "Exception : " + e.Message);
                return current;
            }
        }
    }
}

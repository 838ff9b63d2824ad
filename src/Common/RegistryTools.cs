using Microsoft.Win32;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// Per-user program values under HKCU\Software\&lt;app name&gt;. An int is stored as a DWORD and
    /// reads back as an int; everything else is stored as a string.
    /// </summary>
    public static class RegistryTools
    {
        private static string KeyPath(string appName)
        {
            return @"Software\" + appName;
        }

        /// <summary>
        /// Gives defaultValue when the value is missing, can't be read, or is of another type than
        /// the default, so callers can cast the result to the default's type.
        /// </summary>
        public static object GetSetting(string appName, string key, object defaultValue)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath(appName), false))
                {
                    object value = k == null ? null : k.GetValue(key);
                    if (value == null) return defaultValue;
                    if (defaultValue != null && value.GetType() != defaultValue.GetType()) return defaultValue;
                    return value;
                }
            }
            catch { return defaultValue; }
        }

        public static void SaveSetting(string appName, string key, object value)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath(appName)))
                {
                    if (value is int)
                        k.SetValue(key, value, RegistryValueKind.DWord);
                    else
                        k.SetValue(key, value == null ? "" : value.ToString(), RegistryValueKind.String);
                }
            }
            catch { }
        }

        public static void DeleteSetting(string appName, string key)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath(appName), true))
                {
                    if (k != null) k.DeleteValue(key, false);
                }
            }
            catch { }
        }
    }
}

using System;
using System.Runtime.InteropServices;
using Ikev2VPN.Common;
using Microsoft.Win32;

namespace Ikev2VPN.V2ray
{
    /// <summary>
    /// The current user's system (WinINet) proxy that V2Ray mode points at the engine's local
    /// inbound. The value written is remembered under the app's settings, so RemoveProxy turns off
    /// only a proxy this program set and leaves one the user set alone.
    /// </summary>
    public class SysProxy
    {
        private const string INTERNET_SETTINGS = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string REG_OWN_PROXY = "V2RayProxyServer";
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Turns the proxy off when it still holds the value this program wrote, then forgets that
        /// value. Errors are swallowed, since this also runs at start-up and at exit.
        /// </summary>
        public void RemoveProxy()
        {
            try
            {
                string own = (string)RegistryTools.GetSetting(Global.APP_NAME, REG_OWN_PROXY, "");
                if (string.IsNullOrEmpty(own)) return;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(INTERNET_SETTINGS, true))
                {
                    if (key != null && string.Equals(key.GetValue("ProxyServer") as string, own, StringComparison.OrdinalIgnoreCase))
                        key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                }
                RegistryTools.DeleteSetting(Global.APP_NAME, REG_OWN_PROXY);
                Notify();
            }
            catch { }
        }

        /// <summary>
        /// Tells running programs that the proxy settings changed.
        /// </summary>
        private static void Notify()
        {
            try
            {
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch { }
        }
    }
}

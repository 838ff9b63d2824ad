using System;
using System.Runtime.InteropServices;
using Ikev2VPN.Common;
using Microsoft.Win32;

namespace Ikev2VPN.V2ray
{
    /// <summary>
    /// The current user's system (WinINet) proxy that V2Ray mode points at the engine's local
    /// inbound. The value written is remembered under the app's settings, so RemoveProxy undoes
    /// only a proxy this program set and leaves one the user set alone.
    /// </summary>
    public class SysProxy
    {
        private const string INTERNET_SETTINGS = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string REG_OWN_PROXY = "V2RayProxyServer";
        private const string REG_PREVIOUS = "V2RayProxyPrevious";
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Points the proxy at the engine's local inbound ("127.0.0.1:port"). The user's own proxy
        /// settings are kept first, for RemoveProxy to put back.
        /// </summary>
        public void SetProxy(string server)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(INTERNET_SETTINGS))
                {
                    if (string.IsNullOrEmpty((string)RegistryTools.GetSetting(Global.APP_NAME, REG_OWN_PROXY, "")))
                    {
                        RegistryTools.SaveSetting(Global.APP_NAME, REG_PREVIOUS, Convert.ToString(key.GetValue("ProxyEnable", 0)) + "|"
                            + (key.GetValue("ProxyServer") as string ?? "") + "|" + (key.GetValue("ProxyOverride") as string ?? ""));
                    }
                    RegistryTools.SaveSetting(Global.APP_NAME, REG_OWN_PROXY, server);
                    key.SetValue("ProxyServer", server, RegistryValueKind.String);
                    key.SetValue("ProxyOverride", "localhost;127.*", RegistryValueKind.String);
                    key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                }
                Notify();
            }
            catch (Exception ex)
            {
                ConnectionMonitor.Log("system proxy not set: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Puts back the user's proxy settings when the proxy still holds the value this program
        /// wrote, then forgets that value. Errors are swallowed, since this also runs at start-up
        /// and at exit.
        /// </summary>
        public void RemoveProxy()
        {
            try
            {
                string own = (string)RegistryTools.GetSetting(Global.APP_NAME, REG_OWN_PROXY, "");
                if (string.IsNullOrEmpty(own)) return;
                string[] previous = ((string)RegistryTools.GetSetting(Global.APP_NAME, REG_PREVIOUS, "0||")).Split('|');
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(INTERNET_SETTINGS, true))
                {
                    if (key != null && string.Equals(key.GetValue("ProxyServer") as string, own, StringComparison.OrdinalIgnoreCase))
                    {
                        key.SetValue("ProxyEnable", previous[0] == "1" ? 1 : 0, RegistryValueKind.DWord);
                        key.SetValue("ProxyServer", previous.Length > 1 ? previous[1] : "", RegistryValueKind.String);
                        key.SetValue("ProxyOverride", previous.Length > 2 ? previous[2] : "", RegistryValueKind.String);
                    }
                }
                RegistryTools.DeleteSetting(Global.APP_NAME, REG_OWN_PROXY);
                RegistryTools.DeleteSetting(Global.APP_NAME, REG_PREVIOUS);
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

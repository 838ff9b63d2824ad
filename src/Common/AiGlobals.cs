/*
 * Gathers small static helpers for assistant code: choosing one of three texts by the current
 * thread's culture, reading the saved user id and the version label, and showing message boxes
 * owned by a given window when one is passed. HasLiveTunnel combines three signals: the global
 * connected flag, the OpenVPN state from ConnectionMonitor and the main view's connecting flag.
 * DisconnectViaUiAsync uses it both to decide whether to act and to poll for the result. Most
 * members catch exceptions and return a neutral value instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ikev2VPN.Properties;
using Ikev2VPN.Views;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// Helpers for the assistant: language choice, confirm and notice dialogs, support link, tunnel disconnect.
    /// </summary>
    public static class AiGlobals
    {
        /// <summary>Picks the text for the current culture's language (zh/ko/en).</summary>
        public static string L(string zh, string ko, string en)
        {
            // Only the two-letter code is compared, so zh-CN, zh-TW and ko-KR all match, and every
            // other culture falls back to English.
            string c = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            if (c == "ko") return ko;
            if (c == "zh") return zh;
            return en;
        }

        /// <summary>Current language code (zh/ko/en).</summary>
        public static string LangCode()
        {
            // Repeats the checks in L so both always agree on the language for any culture.
            string c = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            if (c == "ko") return "ko";
            if (c == "zh") return "zh";
            return "en";
        }

        public static string UserName
        {
            // A missing setting becomes an empty string through ??, surrounding whitespace is
            // trimmed, and any failure reading settings also gives an empty string.
            get { try { return (Settings.Default.userid ?? "").Trim(); } catch { return ""; } }
        }

        public static string AppVersionDisplay
        {
            // With version 2.1 and build 57 this yields "2.1 (Build 57)".
            get { return Global.APP_VERSION + " (Build " + Global.BUILD_NUMBER + ")"; }
        }

        /// <summary>Open Channel.io support.</summary>
        public static void OpenSupport()
        {
            // Opens the support page through the shell; if it cannot be started the error is
            // ignored and the user sees nothing.
            try { Process.Start("https://helpdesk.example/"); } catch { }
        }

        /// <summary>Is a tunnel in service (service connected or OpenVPN active)?</summary>
        public static bool HasLiveTunnel()
        {
            try
            {
                // Checks go from the connected flag, to the OpenVPN state (where Connecting and
                // Reconnecting also count as live), to the main view's connecting flag, and the
                // first hit returns true.
                if (Global.IsConnected) return true;
                var s = ConnectionMonitor.OpenVpnState;
                if (s == ConnectionMonitor.OvpnState.Connected || s == ConnectionMonitor.OvpnState.Connecting || s == ConnectionMonitor.OvpnState.Reconnecting) return true;
                if (Global.mainView != null && Global.mainView.IsConnectingNow) return true;
            }
            catch { }
            // Reached when none of the signals holds, and also when reading them threw.
            return false;
        }

        /// <summary>
        /// Disconnect tunnel via main window disconnect button (Cancel while connecting), wait briefly, and force cleanup if still live.
        /// Returns true if no tunnel afterwards.
        /// </summary>
        public static async Task<bool> DisconnectViaUiAsync()
        {
            // Returns at once when nothing is up, so no button is clicked needlessly.
            if (!HasLiveTunnel()) return true;
            try
            {
                MainView mv = Global.mainView;
                if (mv != null)
                {
                    // The button events must be raised on the main window's UI thread, so the work
                    // is marshalled through its Dispatcher and awaited.
                    await mv.Dispatcher.InvokeAsync(delegate
                    {
                        try
                        {
                            var st = ConnectionMonitor.OpenVpnState;
                            // A connected or reconnecting tunnel that is not mid-connect gets a
                            // start button click, which here acts as disconnect; a connection
                            // still being set up gets the cancel click instead. If neither holds,
                            // no click is raised and only the polling and cleanup below act.
                            if ((Global.IsConnected || st == ConnectionMonitor.OvpnState.Connected || st == ConnectionMonitor.OvpnState.Reconnecting) && !mv.IsConnectingNow)
                                mv.btnStart.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            else if (mv.IsConnectingNow || st == ConnectionMonitor.OvpnState.Connecting)
                                mv.btnCancel.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        }
                        catch { }
                    });
                }
            }
            catch { }
            // Polls up to 30 times at 500 ms, about 15 seconds in all, and returns as soon as the
            // tunnel is gone.
            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(500);
                if (!HasLiveTunnel()) return true;
            }
            // UI disconnect didn't end the tunnel: force cleanup
            try { TitanCleanup.Run("ai-repair-disconnect"); } catch { }
            // The result is read right after cleanup, with no further wait.
            return !HasLiveTunnel();
        }

        /// <summary>Yes/no confirm dialog. true=yes.</summary>
        public static bool AskConfirm(System.Windows.Window owner, string message)
        {
            try
            {
                // Only OK counts as yes; Cancel, closing the box, or an exception all give false.
                return (owner != null
                    ? System.Windows.MessageBox.Show(owner, message, Global.APP_NAME, System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question)
                    : System.Windows.MessageBox.Show(message, Global.APP_NAME, System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question))
                       == System.Windows.MessageBoxResult.OK;
            }
            catch { return false; }
        }

        /// <summary>Info/alert dialog.</summary>
        public static void ShowNotice(System.Windows.Window owner, string message)
        {
            try
            {
                // With an owner the box is modal to that window; otherwise it is shown without
                // one.
                if (owner != null) System.Windows.MessageBox.Show(owner, message, Global.APP_NAME, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                else System.Windows.MessageBox.Show(message, Global.APP_NAME, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            }
            catch { }
        }

        // Path of a system tool; Sysnative for a 32-bit process on 64-bit Windows.
        public static string SysTool(string exe)
        {
            try
            {
                string win = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
                string sysnative = Path.Combine(win, "Sysnative", exe);
                // A 32-bit process on 64-bit Windows is redirected away from the 64-bit System32,
                // so the Sysnative alias is needed to reach the 64-bit tool. The File.Exists check
                // falls back to System32 where the alias is not visible. On any error the bare exe
                // name is returned.
                if (System.Environment.Is64BitOperatingSystem && !System.Environment.Is64BitProcess && File.Exists(sysnative)) return sysnative;
                return Path.Combine(win, "System32", exe);
            }
            catch { return exe; }
        }
    }
}

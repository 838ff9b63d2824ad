using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using Ikev2VPN.Common;
using Ikev2VPN.Rest;
using Ikev2VPN.Rest.request;
using Ikev2VPN.Views;
using Microsoft.Win32;

namespace Ikev2VPN
{
    /// <summary>
    /// The main window: hosts the pages by navigation, starting with IntroView, and a side menu
    /// for the signed-in pages.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private bool pendingChatChecked;

        public MainWindow()
        {
            InitializeComponent();
            Title = VpnClient.getAppName();
            Closing += MainWindow_Closing;
            ConnectionMonitor.Tick += OnTick;
            ConnectionMonitor.Start();
            mainFrame.Navigate(new IntroView(this));
        }

        /// <summary>
        /// Runs on a worker every few seconds and on each RAS or address change: the heartbeat
        /// that DNS healing reads, then the connection's state and the main page.
        /// </summary>
        private static void OnTick()
        {
            DnsGuard.Beat();
            Global.vpnAdapter.CheckState();
            MainView view = Global.mainView;
            if (view != null) view.Dispatcher.BeginInvoke((Action)view.RefreshState);
        }

        /// <summary>
        /// Disconnects on exit, then puts DNS back and clears this run's heartbeat.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A connect in progress is cancelled, so no dial comes up after the program is gone.
            if (Global.mainView != null && Global.mainView.IsConnectingNow)
                Global.mainView.btnCancel.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            VPN vpn = Global.vpnAdapter;
            Task.Run(() =>
            {
                try { vpn.Disconnect(); } catch { }
                VpnClient.Proxy.RemoveProxy();
                DnsProtectionManager.SyncWithConnection();
                DnsGuard.ClearBeat();
            }).Wait(15000);
        }

        /// <summary>
        /// Called by SimpleDialog and ConfirmDialog when they show: the window waits, disabled,
        /// until the dialog hides again.
        /// </summary>
        public void OnPause()
        {
            IsEnabled = false;
        }

        public void OnStart()
        {
            IsEnabled = true;
        }

        public void HideSideMenu()
        {
            sideMenu.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The menu belongs to the signed-in pages, so it is offered everywhere but on the intro
        /// and login pages.
        /// </summary>
        private void MainFrame_Navigated(object sender, NavigationEventArgs e)
        {
            bool signedIn = !(e.Content is IntroView) && !(e.Content is LoginView);
            btnMenu.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            HideSideMenu();
            // The start, login and main pages begin a new history: going back from them would run
            // the start-up again or return to a signed-out session.
            if (e.Content is IntroView || e.Content is LoginView || e.Content is MainView)
                while (mainFrame.CanGoBack) mainFrame.RemoveBackEntry();
            // An AI chat that scheduled a reboot goes on once the user is signed in again.
            if (e.Content is MainView && !pendingChatChecked)
            {
                pendingChatChecked = true;
                AiRepairWindow.ResumePending(this);
            }
        }

        private void BtnMenu_Click(object sender, RoutedEventArgs e)
        {
            sideMenu.Visibility = sideMenu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void MenuMain_Click(object sender, RoutedEventArgs e)
        {
            HideSideMenu();
            // The same MainView instance is shown again, so its connection state stays.
            if (Global.mainView != null) mainFrame.Navigate(Global.mainView);
        }

        private void MenuUserInfo_Click(object sender, RoutedEventArgs e)
        {
            HideSideMenu();
            mainFrame.Navigate(new UserInfoView(this));
        }

        private void MenuChangePassword_Click(object sender, RoutedEventArgs e)
        {
            HideSideMenu();
            mainFrame.Navigate(new ChangePasswordView(this));
        }

        private void MenuLanHosts_Click(object sender, RoutedEventArgs e)
        {
            HideSideMenu();
            new LanHostsWindow(this).ShowDialog();
        }

        private void MenuRepair_Click(object sender, RoutedEventArgs e)
        {
            HideSideMenu();
            new RepairMenuWindow(this).ShowDialog();
        }

        private void MenuWebPage_Click(object sender, RoutedEventArgs e)
        {
            HideSideMenu();
            WebPageView web = new WebPageView();
            web.Owner = this;
            web.SetCookie(Properties.Settings.Default.csrftoken, Properties.Settings.Default.sessionid);
            web.load(Global.BASE_URL);
            web.Show();
        }

        private async void MenuLogout_Click(object sender, RoutedEventArgs e)
        {
            HideSideMenu();
            IsEnabled = false;
            // Ends a connection or a connect in progress.
            await AiGlobals.DisconnectViaUiAsync();
            // The reply is not needed: the session is dropped here whatever the server says.
            await Task.Run(() => { try { RestService.Instance.LogOut(new LogOutRequest()); } catch { } });
            Properties.Settings.Default.sessionid = string.Empty;
            Properties.Settings.Default.csrftoken = string.Empty;
            Properties.Settings.Default.autoLogin = false;
            Properties.Settings.Default.Save();
            IsEnabled = true;
            mainFrame.Navigate(new IntroView(this));
        }

        /// <summary>
        /// Basic repair, from the repair menu and the AI chat: checks and resets the Windows
        /// connection settings in one go, then uploads the on-site report under a diag code that
        /// the user is shown with the result. A reboot is recommended afterwards.
        /// </summary>
        public async void StartBasicRepair()
        {
            string code = "B-" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            SimpleDialog progress = new SimpleDialog(this);
            progress.Message = AiGlobals.L("正在修复…", "수리 중입니다…", "Repairing…");
            progress.Type = SimpleDialog.AlertType.ALERT;
            progress.Show();

            // The repairs reset what a live tunnel uses, so it is ended first.
            await AiGlobals.DisconnectViaUiAsync();
            DiagUploader.Result upload = await Task.Run(() =>
            {
                var done = new StringBuilder();
                done.AppendLine("[Basic repair]");
                done.AppendLine("  " + TitanCleanup.Run("basic-repair"));
                done.AppendLine(ConnProxy.Clean("basic-repair"));
                done.AppendLine("  " + RasEntryGuard.RemoveOurEntries("basic-repair"));
                int heal = DnsProtectionManager.HealLeftoverWhenAppClosed();
                DnsGuard.RecordHeal(heal, "basic-repair " + code);
                done.AppendLine("  dns heal " + heal);
                try { NetworkHealer.ResetWanMiniport(); done.AppendLine("  wan miniports restarted"); }
                catch (Exception ex) { done.AppendLine("  wan miniports: " + ex.Message); }
                DnsProtectionManager.FlushDns();

                string report = NetworkHealer.BuildDiagReport(code) + done;
                string dnsState = DnsProtectionManager.CurrentStatus().ToString();
                return DiagUploader.Upload(AiGlobals.UserName, code, report, dnsState,
                    (i, n) => Dispatcher.BeginInvoke((Action)(() => progress.textMessage.Text =
                        AiGlobals.L("正在上传诊断报告", "진단 리포트 올리는 중", "Uploading the report") + " (" + i + "/" + n + ")…")),
                    CancellationToken.None);
            });
            progress.Hide();

            SimpleDialog result = new SimpleDialog(this);
            result.Message = AiGlobals.L("诊断代码：", "진단 코드: ", "Diag code: ") + code + Environment.NewLine
                + (upload.Ok ? AiGlobals.L("修复完成，报告已上传。", "수리를 마쳤고 리포트를 올렸습니다.", "Repair done; the report was uploaded.")
                             : AiGlobals.L("修复完成，但报告上传失败。", "수리를 마쳤지만 리포트를 올리지 못했습니다.", "Repair done, but the report could not be uploaded."))
                + Environment.NewLine + AiGlobals.L("建议重启电脑。联系客服时请告知此代码。", "PC 를 재부팅해 주세요. 상담 시 이 코드를 알려 주세요.",
                                                    "Please restart the PC. Give this code to support if you contact them.");
            result.Type = upload.Ok ? SimpleDialog.AlertType.SUCCESS : SimpleDialog.AlertType.WARNING;
            result.BtnConfirmVisible = true;
            result.btnConfirm.Click += (s, a) => result.Hide();
            result.Show();
        }

        /// <summary>
        /// True when the program starts with Windows for the current user.
        /// </summary>
        public static bool IsAutoStartEnabledStatic()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RUN_KEY, false))
            {
                return key != null && key.GetValue(Global.APP_NAME) != null;
            }
        }

        public static void SetAutoStartStatic(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RUN_KEY))
            {
                if (enabled)
                    key.SetValue(Global.APP_NAME, "\"" + Assembly.GetExecutingAssembly().Location + "\"", RegistryValueKind.String);
                else
                    key.DeleteValue(Global.APP_NAME, false);
            }
        }
    }
}

using System;
using System.Reflection;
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
            VPN vpn = Global.vpnAdapter;
            if (Global.IsConnected) await Task.Run(() => vpn.Disconnect());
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

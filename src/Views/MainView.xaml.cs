using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Ikev2VPN.Common;
using Ikev2VPN.Models;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// MainView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainView : Page
    {
        private MainWindow mainForm;
        /// <summary>
        /// The server the user picked in ServerListView; null or the auto entry (Id 0) means the
        /// protocol's fastest server.
        /// </summary>
        private ServerModel pickedServer;
        private CancellationTokenSource connectCts;
        private Loading loading;
        private bool showingDnsSwitch;
        /// <summary>
        /// The auto-connect server is dialed once per launch, not each time the page shows again.
        /// </summary>
        private static bool autoConnectTried;

        /// <summary>
        /// True from the start button's click until the tunnel is up, fails or is cancelled.
        /// </summary>
        public bool IsConnectingNow { get; private set; }

        public MainView(MainWindow mainForm)
        {
            InitializeComponent();
            this.mainForm = mainForm;
            Global.mainView = this;

            foreach (string protocol in new[] { Global.PROTOCOL_IKEV2, Global.PROTOCOL_SSTP, Global.PROTOCOL_L2TP,
                                                Global.PROTOCOL_PPTP, Global.PROTOCOL_OPENVPN, Global.PROTOCOL_V2RAY })
                cbProtocol.Items.Add(protocol);
            cbProtocol.SelectedItem = Global.selectedProtocol;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ShowServer();
            RefreshState();
            ShowNotice();
            AutoConnectOnLaunch();
        }

        private static string Text(string key)
        {
            return (string)Application.Current.Resources[key];
        }

        private void CbProtocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbProtocol.SelectedItem == null) return;
            Global.selectedProtocol = (string)cbProtocol.SelectedItem;
            // A server picked for another protocol does not carry over.
            pickedServer = null;
            ShowServer();
        }

        /// <summary>
        /// The picked server, else the fastest pinged one of the protocol, else its auto entry.
        /// </summary>
        private ServerModel CurrentServer()
        {
            if (pickedServer != null && pickedServer.Id != 0) return pickedServer;
            return VPN.FastestServer(Global.selectedProtocol) ?? AutoEntry();
        }

        private static ServerModel AutoEntry()
        {
            List<ServerModel> list = VPN.ServerList(Global.selectedProtocol);
            return list.Count > 0 ? list[0] : null;
        }

        private void ShowServer()
        {
            ServerModel server = CurrentServer();
            tbServer.Text = server == null ? "" : server.Name;
        }

        private void BtnServer_Click(object sender, RoutedEventArgs e)
        {
            ServerListView dialog = new ServerListView(pickedServer ?? AutoEntry());
            dialog.Owner = mainForm;
            if (dialog.ShowDialog() == true && dialog.selectedServer != null)
            {
                pickedServer = dialog.selectedServer;
                ShowServer();
            }
        }

        /// <summary>
        /// Connects when disconnected and disconnects when connected; AiGlobals clicks it to
        /// disconnect.
        /// </summary>
        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            if (IsConnectingNow) return;
            if (Global.IsConnected) await Disconnect();
            else await Connect(CurrentServer());
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (connectCts != null) connectCts.Cancel();
        }

        private void SetConnecting(bool connecting)
        {
            IsConnectingNow = connecting;
            btnStart.IsEnabled = !connecting;
            cbProtocol.IsEnabled = !connecting;
            btnServer.IsEnabled = !connecting;
            btnCancel.Visibility = connecting ? Visibility.Visible : Visibility.Collapsed;
            if (connecting)
            {
                loading = new Loading(mainForm);
                // Near the top of the window, so the cancel button stays in reach.
                loading.WindowStartupLocation = WindowStartupLocation.Manual;
                loading.Left = mainForm.Left + (mainForm.ActualWidth - 240) / 2;
                loading.Top = mainForm.Top + 60;
                loading.Show();
            }
            else if (loading != null)
            {
                loading.Close();
                loading = null;
            }
        }

        private async Task Connect(ServerModel server)
        {
            SetConnecting(true);
            tbStatus.Text = Text("text_connecting");
            connectCts = new CancellationTokenSource();
            CancellationToken ct = connectCts.Token;
            string protocol = Global.selectedProtocol;
            // The API names the server and hands out the VPN account; the dial runs off the UI
            // thread.
            VPN vpn = await Task.Run(() => VPN.Prepare(protocol, server));
            bool ok = false;
            if (vpn != null && !ct.IsCancellationRequested)
            {
                Global.vpnAdapter = vpn;
                vpn.Dropped += () => Dispatcher.BeginInvoke((Action)(() => ShowEnded(vpn.Failure)));
                ok = await Task.Run(() => vpn.ConnectAsync(ct));
            }
            SetConnecting(false);
            if (ok) RefreshState();
            else if (ct.IsCancellationRequested) ShowEnded(null);
            else ShowEnded(vpn == null ? "" : vpn.Failure);
        }

        private async Task Disconnect()
        {
            btnStart.IsEnabled = false;
            VPN vpn = Global.vpnAdapter;
            await Task.Run(() => vpn.Disconnect());
            btnStart.IsEnabled = true;
            ShowEnded(null);
        }

        /// <summary>
        /// Disconnected, with the reason when the connect failed or the connection dropped.
        /// </summary>
        private void ShowEnded(string failure)
        {
            btnStart.Content = Text("text_connect");
            cbProtocol.IsEnabled = true;
            btnServer.IsEnabled = true;
            tbStatus.Text = failure == null ? Text("text_disconnected") : Text("text_connect_fail") + " " + failure;
            ShowDnsProtection();
        }

        /// <summary>
        /// Brings the page in step with the connection; MainWindow calls it on each tick of
        /// ConnectionMonitor.
        /// </summary>
        public void RefreshState()
        {
            // The protocol and server stay as they are while a connection uses them.
            cbProtocol.IsEnabled = !IsConnectingNow && !Global.IsConnected;
            btnServer.IsEnabled = cbProtocol.IsEnabled;
            if (!IsConnectingNow)
            {
                btnStart.Content = Text(Global.IsConnected ? "text_disconnect" : "text_connect");
                if (Global.IsConnected)
                    tbStatus.Text = Text(Global.vpnAdapter.IsReconnecting ? "text_reconnecting" : "text_connected");
            }
            ShowDnsProtection();
        }

        private void ShowDnsProtection()
        {
            showingDnsSwitch = true;
            cbDnsProtect.IsChecked = DnsProtectionManager.IsProtectionWanted;
            // The server's "off" policy keeps protection off, so the switch is not offered.
            cbDnsProtect.IsEnabled = Global.dnsProtectPolicy != "off";
            showingDnsSwitch = false;
            tbDnsStatus.Text = Text("text_dns_" + DnsProtectionManager.CurrentStatus());
        }

        private async void CbDnsProtect_Changed(object sender, RoutedEventArgs e)
        {
            if (showingDnsSwitch) return;
            bool wanted = cbDnsProtect.IsChecked == true;
            DnsProtectionManager.IsProtectionWanted = wanted;
            // Turned on while connected it applies at once; turned off it restores at once.
            await Task.Run(() =>
            {
                if (!wanted) DnsProtectionManager.Disable();
                else if (Global.IsConnected) DnsProtectionManager.Enable();
            });
            ShowDnsProtection();
        }

        /// <summary>
        /// A new notice shows once; its id is kept as NOTICE_ID, which IntroView compares the next
        /// notices with.
        /// </summary>
        private void ShowNotice()
        {
            NoticeModel notice = Global.noticeModel;
            if (!Global.isNewNotice || notice == null) return;
            Global.isNewNotice = false;
            RegistryTools.SaveSetting(Global.APP_NAME, "NOTICE_ID", notice.Id);

            ConfirmDialog dialog = new ConfirmDialog(mainForm);
            dialog.Message = NoticeText(notice);
            dialog.Type = ConfirmDialog.AlertType.ALERT;
            dialog.BtnConfirmVisible = true;
            dialog.btnConfirm.Click += (s, a) =>
            {
                dialog.Hide();
            };
            dialog.Show();
        }

        /// <summary>
        /// The notice in the user's language, else in whichever language it has.
        /// </summary>
        private static string NoticeText(NoticeModel notice)
        {
            string lang = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            string text = lang == "ko" ? notice.Content_ko : lang == "zh" ? notice.Content_zh : notice.Content_en;
            if (string.IsNullOrEmpty(text)) text = notice.Content_en;
            if (string.IsNullOrEmpty(text)) text = notice.Content_ko;
            if (string.IsNullOrEmpty(text)) text = notice.Content_zh;
            return text ?? "";
        }

        /// <summary>
        /// ServerListView saves the server to connect to on launch; it is dialed when the page
        /// first opens.
        /// </summary>
        private void AutoConnectOnLaunch()
        {
            if (autoConnectTried) return;
            autoConnectTried = true;
            if ((string)RegistryTools.GetSetting(Global.APP_NAME, "AutoConnectEnabled", "false") != "true") return;
            string protocol = (string)RegistryTools.GetSetting(Global.APP_NAME, "AutoConnectProtocol", "");
            string name = (string)RegistryTools.GetSetting(Global.APP_NAME, "AutoConnectServerName", "");
            ServerModel server = VPN.ServerList(protocol).Find(s => s.Name == name);
            if (server == null || Global.IsConnected) return;

            cbProtocol.SelectedItem = protocol;
            pickedServer = server;
            Global.isAutoServer = server.Id == 0;
            ShowServer();
            BtnStart_Click(btnStart, new RoutedEventArgs());
        }
    }
}

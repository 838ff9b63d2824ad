using System.Collections.Generic;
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

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // Connecting and disconnecting come with the connection work (VPN, Global.vpnAdapter).
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}

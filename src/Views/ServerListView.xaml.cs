/*
 * Lets the user pick a VPN server for the protocol named in Global.selectedProtocol and reports
 * the choice back through selectedServer and DialogResult. GetData takes the matching global
 * server list and clears old ping text and check marks. It then fills flag images, availability
 * text and the auto-connect badge, in that order, and binds the list. The first selection event
 * only marks a row and arms isSave; any later selection of a usable server closes the window with
 * DialogResult true. TestPing and TestSpeed measure every host one at a time and reuse the Ping
 * field as a sort key. The context-menu handlers store or clear the auto-connect server in the
 * registry.
 */
using FontAwesome.WPF;
using Ikev2VPN.Common;
using Ikev2VPN.Models;
using Ikev2VPN.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// ServerListView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ServerListView : Window
    {
        public const string CONF_DIR_NAME = "Temp";
        RestService restClient = RestService.Instance;

        /// <summary>
        /// After GetData this is the same list object as one of the Global protocol lists, not a
        /// copy. Writes to Telecom, SelectedImage, Ping and ServerStatus, and the sorts in the
        /// tests, therefore change the global list itself.
        /// </summary>
        List<ServerModel> serverList;

        /// <summary>
        /// Row that currently shows the check image, so the next accepted selection can clear it.
        /// </summary>
        ServerModel previousSelectedItem;
        /// <summary>
        /// Seeded by the constructor with the caller's current server and replaced on each accepted
        /// selection. Callers read it after the dialog closes.
        /// </summary>
        public ServerModel selectedServer;
        /// <summary>
        /// False until the first SelectionChanged has been handled. While true, an accepted
        /// selection closes the window.
        /// </summary>
        public bool isSave = false;
        public ServerListView(ServerModel selectedServer)
        {
            InitializeComponent();
            this.selectedServer = selectedServer;


        }

        /// <summary>
        /// The window is positioned first, using its ActualWidth as known at Loaded, and only then
        /// is the list filled.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowPositionReset();
            GetData();
        }
        /// <summary>
        /// Any exception in the loading steps is written to the console, and the list may stay
        /// partly set up.
        /// </summary>
        public void GetData()
        {
            try
            {
                // This empty list is kept when selectedProtocol matches none of the six names, and
                // the later First() call then throws into the catch.
                serverList = new List<ServerModel>();
                if (Global.selectedProtocol.Equals("IKEV2"))
                {
                    serverList = Global.IKEv2List;
                }
                else if (Global.selectedProtocol.Equals("SSTP"))
                {
                    serverList = Global.SSTPList;
                }
                else if (Global.selectedProtocol.Equals("PPTP"))
                {
                    serverList = Global.PPTPList;
                }
                else if (Global.selectedProtocol.Equals("L2TP"))
                {
                    serverList = Global.L2TPList;
                }
                else if (Global.selectedProtocol.Equals("OPENVPN"))
                {
                    serverList = Global.OpenVPNList;
                }
                else if (Global.selectedProtocol.Equals("V2RAY"))
                {
                    serverList = Global.V2rayList;
                }

                // Because the rows are shared global objects, ping/speed text and the check mark
                // from an earlier opening would otherwise reappear.
                for (int i = 0; i < serverList.Count; i++)
                {
                    serverList[i].Telecom = "";
                    serverList[i].SelectedImage = "";
                }
                // Status text must exist before RefreshAutoConnectStatus, which skips rows that
                // are not usable.
                convertCountryImage();
                convertServerStatus();
                // Must run after convertServerStatus, because it overwrites ServerStatus with the
                // auto-connect badge.
                RefreshAutoConnectStatus();

                ServerList.ItemsSource = serverList;
                // The handler is attached before SelectedItem is set below, so that assignment
                // fires it once with isSave still false. That first call marks the row and arms
                // isSave without closing.
                ServerList.SelectionChanged += ServerList_SelectionChanged;

                if (selectedServer != null)
                {
                    // Matches on Name only. When no row has that name, Find returns null and
                    // nothing gets selected.
                    ServerList.SelectedItem = serverList.Find((x) => { return x.Name == selectedServer.Name; });
                }
                else
                {
                    // With no saved server, the first row is chosen. On an empty list this throws
                    // and lands in the catch.
                    ServerList.SelectedItem = serverList.First();
                }




            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Docks this window against the left edge of the main window and aligns their tops.
        /// Example: main Left 500 and ActualWidth 300 give Left 200.
        /// </summary>
        public void WindowPositionReset()
        {
            Window mainWindow = Application.Current.MainWindow;

            this.Left = mainWindow.Left - (this.ActualWidth);
            this.Top = mainWindow.Top;
        }

        /// <summary>
        /// A row counts as usable only when Is_active is NORMAL and Is_status is ON at the same
        /// time. Any other combination gets the maintenance text.
        /// </summary>
        private void convertServerStatus()
        {
            foreach (ServerModel item in serverList)
            {
                if (item.Is_active == (int)Server_IS_ACTIVE.TYPE.NORMAL && item.Is_status == (int)Server_IS_STATUS.TYPE.ON)
                {
                    item.ServerStatus = "사용가능";

                }
                else
                {
                    item.ServerStatus = "점검중";

                }
            }


        }

        /// <summary>
        /// Codes are upper-cased before matching, so "kr" and "KR" both map to the Korean flag. A
        /// code not listed leaves CountryImage unchanged, and a null Country throws into GetData's
        /// catch.
        /// </summary>
        private void convertCountryImage()
        {
            foreach (ServerModel item in serverList)
            {
                switch (item.Country.ToUpper())
                {
                    case "AR":
                        item.CountryImage = "../Resources/m-flag-argentina.png";
                        break;
                    case "AU":
                        item.CountryImage = "../Resources/m-flag-australia.png";
                        break;
                    case "BR":
                        item.CountryImage = "../Resources/m-flag-brazil.png";
                        break;
                    case "CA":
                        item.CountryImage = "../Resources/m-flag-canada.png";
                        break;
                    case "CN":
                        item.CountryImage = "../Resources/m-flag-china.png";
                        break;
                    case "DE":
                        item.CountryImage = "../Resources/m-flag-germany.png";
                        break;
                    case "EG":
                        item.CountryImage = "../Resources/m-flag-egypt.png";
                        break;
                    case "FR":
                        item.CountryImage = "../Resources/m-flag-france.png";
                        break;
                    case "GB":
                        item.CountryImage = "../Resources/m-flag-england.png";
                        break;
                    case "HK":
                        item.CountryImage = "../Resources/m-flag-hongkong.png";
                        break;
                    case "IL":
                        item.CountryImage = "../Resources/m-flag-israel.png";
                        break;
                    case "IN":
                        item.CountryImage = "../Resources/m-flag-india.png";
                        break;
                    case "IT":
                        item.CountryImage = "../Resources/m-flag-italy.png";
                        break;
                    case "JP":
                        item.CountryImage = "../Resources/m-flag-japan.png";
                        break;
                    case "KR":
                        item.CountryImage = "../Resources/m-flag-korea.png";
                        break;
                    case "MA":
                        item.CountryImage = "../Resources/m-flag-morocco.png";
                        break;
                    case "MY":
                        item.CountryImage = "../Resources/m-flag-malaysia.png";
                        break;
                    case "NL":
                        item.CountryImage = "../Resources/m-flag-netherland.png";
                        break;
                    case "NZ":
                        item.CountryImage = "../Resources/m-flag-newzealand.png";
                        break;
                    // This is the one three-letter code in the table.
                    case "RSA":
                        item.CountryImage = "../Resources/m-flag-rsa.png";
                        break;
                    case "RU":
                        item.CountryImage = "../Resources/m-flag-russia.png";
                        break;
                    case "SA":
                        item.CountryImage = "../Resources/m-flag-saudi.png";
                        break;
                    case "SG":
                        item.CountryImage = "../Resources/m-flag-singapore.png";
                        break;
                    case "CH":
                        item.CountryImage = "../Resources/m-flag-switzerland.png";
                        break;
                    case "TW":
                        item.CountryImage = "../Resources/m-flag-taiwan.png";
                        break;
                    case "TH":
                        item.CountryImage = "../Resources/m-flag-thailand.png";
                        break;
                    case "TR":
                        item.CountryImage = "../Resources/m-flag-turkey.png";
                        break;
                    case "AE":
                        item.CountryImage = "../Resources/m-flag-uae.png";
                        break;
                    case "US":
                        item.CountryImage = "../Resources/m-flag-usa.png";
                        break;
                    case "VN":
                        item.CountryImage = "../Resources/m-flag-vietnam.png";
                        break;
                }
            }
        }
        /// <summary>
        /// Any exception in here is swallowed, so a failed selection just leaves the earlier state
        /// in place.
        /// </summary>
        private void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ServerModel serverModel = (ServerModel)ServerList.SelectedItem;

                // An unusable server shows a message and returns. The check mark, selectedServer
                // and Global.isAutoServer keep their previous values.
                if (serverModel.Is_active != (int)Server_IS_ACTIVE.TYPE.NORMAL || serverModel.Is_status != (int)Server_IS_STATUS.TYPE.ON)
                {
                    MessageBox.Show("해당 서버는 점검중입니다. 다른서버를 이용해주세요.");
                    // The initial selection still arms isSave, so the user's next pick closes the window.
                    isSave = true;
                    return;
                }

                // Moves the check image from the old row to the new one. The list view only shows
                // it after a refresh or rebinding.
                if (previousSelectedItem != null)
                {
                    previousSelectedItem.SelectedImage = "";
                }
                if (serverModel != null)
                {
                    serverModel.SelectedImage = "../Resources/server-check@2x.png";
                }
                selectedServer = serverModel;
                previousSelectedItem = serverModel;
                // A server with Id 0 is the automatic choice, and the global flag records that for
                // the rest of the app.
                if (selectedServer.Id == 0)
                {
                    Global.isAutoServer = true;
                }
                else
                {
                    Global.isAutoServer = false;
                }
                // Closes only from the second accepted event on, because the first one comes from
                // GetData's programmatic selection.
                if (isSave)
                {
                    Window.GetWindow(this).DialogResult = true;
                    this.Close();
                }
                isSave = true;
            }
            catch (Exception)
            {
            }



        }


        /// <summary>
        /// The window can be dragged with the left button anywhere that raises this event.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Hides without setting DialogResult, so selectedServer keeps whatever the last accepted
        /// selection stored.
        /// </summary>
        private void btnClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Hide();
        }
        /// <summary>
        /// Accepts the current selectedServer and closes.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).DialogResult = true;
            this.Close();
        }
        /// <summary>
        /// Each host is pinged on a thread-pool thread with a 1000 ms timeout. Awaiting inside the
        /// loop runs the pings one after another, so i is stable inside the lambda and the list can
        /// refresh between them.
        /// </summary>
        private async void TestPing(object sender, RoutedEventArgs e)
        {

            tbTip1.Text = (string)Application.Current.Resources["text_test_ping_tip1"];
            tbTip2.Text = (string)Application.Current.Resources["text_test_ping_tip2"];

            gdLoading.Visibility = Visibility.Visible;
            for (int i = 0; i < serverList.Count; i++)
            {
                await Task.Run(() =>
                {

                    try
                    {

                        PingReply reply;
                        using (Ping ping = new Ping()) reply = ping.Send(serverList[i].Hostdomain, 1000);

                        if (reply != null)
                        {
                            // RoundtripTime is 0 when the echo request fails, so 0 is treated as
                            // unreachable.
                            if (reply.RoundtripTime == 0)
                            {
                                // 100000 is a sort key that puts unreachable hosts after every
                                // real round-trip time in the ascending sort.
                                serverList[i].Ping = 100000;
                                serverList[i].Telecom = "Not reachable";
                            }
                            else
                            {
                                serverList[i].Ping = reply.RoundtripTime;
                                serverList[i].Telecom = reply.RoundtripTime.ToString() + "ms";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        serverList[i].Ping = 100000;
                        serverList[i].Telecom = "Not reachable";
                        Console.WriteLine(ex.ToString());
                    }
                });
                // Row 0 is forced to 0 with blank text, so it stays first after sorting whatever
                // its ping was.
                if (i == 0)
                {
                    serverList[0].Ping = 0;
                    serverList[0].Telecom = "";
                }
                else
                {
                    // Disabled or switched-off servers get 1000000, larger than the unreachable
                    // 100000, so they sort after unreachable ones. Example: 45, 100000 and 1000000
                    // end up in that order.
                    if (serverList[i].Is_active == (int)Server_IS_ACTIVE.TYPE.DISABLE)
                    {
                        serverList[i].Ping = 1000000;
                    }
                    if (serverList[i].Is_status == (int)Server_IS_STATUS.TYPE.OFF)
                    {
                        serverList[i].Ping = 1000000;
                    }

                    ServerList.Items.Refresh();
                }
            }

            // Sorts ascending by Ping. List.Sort is not stable, so rows with equal keys can swap
            // places.
            serverList.Sort((p, q) => p.Ping.CompareTo(q.Ping));
            ServerList.Items.Refresh();
            // Keeps the loading overlay up for one more second. The sleep runs on the UI thread.
            Thread.Sleep(1000);
            gdLoading.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// Same flow as TestPing, but Ping holds the measured download rate and higher values sort
        /// first.
        /// </summary>
        private async void TestSpeed(object sender, RoutedEventArgs e)
        {
            tbTip1.Text = (string)Application.Current.Resources["text_test_speed_tip1"];
            tbTip2.Text = (string)Application.Current.Resources["text_test_speed_tip2"];
            gdLoading.Visibility = Visibility.Visible;
            for (int i = 0; i < serverList.Count; i++)
            {
                await Task.Run(() =>
                {

                    serverList[i].Ping = CheckInternetSpeed(serverList[i].Hostdomain);
                    serverList[i].Telecom = serverList[i].Ping.ToString() + "mb/s";
                });
                if (i == 0)
                {
                    // Row 0 gets the largest key, 1000000, so it stays at the top of the
                    // descending sort.
                    serverList[0].Ping = 1000000;
                    serverList[0].Telecom = "";
                }
                else
                {
                    // Disabled or switched-off servers get 0, putting them at the bottom with
                    // failed downloads.
                    if (serverList[i].Is_active == (int)Server_IS_ACTIVE.TYPE.DISABLE)
                    {
                        serverList[i].Ping = 0;
                    }
                    if (serverList[i].Is_status == (int)Server_IS_STATUS.TYPE.OFF)
                    {
                        serverList[i].Ping = 0;
                    }
                    ServerList.Items.Refresh();
                }
            }
            // Comparing q to p sorts in descending order.
            serverList.Sort((p, q) => q.Ping.CompareTo(p.Ping));
            ServerList.Items.Refresh();
            Thread.Sleep(1000);
            gdLoading.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// Times one full download with DateTime.Now and returns kilobytes per second. An empty
        /// response gives 0, and so does any exception.
        /// </summary>
        public double CheckInternetSpeed(string host)
        {
            try
            {
                DateTime started = DateTime.Now;
                byte[] data;
                // Fetches over plain HTTP on port 8000 of the server's host name, and the whole
                // body is loaded into memory.
                using (WebClient webClient = new WebClient()) data = webClient.DownloadData("http://" + host + ":8000");
                DateTime finished = DateTime.Now;
                // KB are counted with their fraction: 1536 bytes in 0.5 s gives 1.5 / 0.5 = 3. A
                // result that rounds to 0 is returned with two decimals instead.
                double kbPerSecond = Math.Round(data.Length / 1024.0 / (finished - started).TotalSeconds, 0);
                // Example for the fallback: 100 bytes in 1 s is about 0.098, which rounds to 0
                // here, so the second branch returns 0.1.
                if (kbPerSecond > 0)
                {
                    return kbPerSecond;
                }
                else
                {
                    return Math.Round(data.Length / 1024.0 / (finished - started).TotalSeconds, 2);
                }

            }
            catch (Exception ex)
            {
                // A failed download returns 0, the same value an empty response gives, so the two
                // cannot be told apart.
                return 0;
            }

        }

        #region 자동연결 관리

        /// <summary>우클릭 "기본서버로 설정" — 선택한 서버를 자동연결 서버로 저장.</summary>
        private void SetDefaultServer_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no row is selected or the item is not a ServerModel. The server's
            // availability is not checked.
            if (!(ServerList.SelectedItem is ServerModel selected)) return;

            // The protocol is stored next to the name, so RefreshAutoConnectStatus badges the
            // server only under that protocol.
            RegistryTools.SaveSetting(Global.APP_NAME, "AutoConnectServerName", selected.Name);
            RegistryTools.SaveSetting(Global.APP_NAME, "AutoConnectProtocol", Global.selectedProtocol);
            RegistryTools.SaveSetting(Global.APP_NAME, "AutoConnectEnabled", "true");

            // When a resource is missing, the built-in text is used. The {0} placeholder receives
            // the server name.
            string template = Application.Current.TryFindResource("msg_auto_connect_set") as string
                              ?? "'{0}' auto-connect configured.\nIxsaTix will automatically connect to this server on launch.";
            string title = Application.Current.TryFindResource("menu_auto_connect_set") as string ?? "Auto Connect";

            MessageBox.Show(string.Format(template, selected.Name), title,
                MessageBoxButton.OK, MessageBoxImage.Information);

            // Redraws the status column so the badge moves to the new server at once.
            RefreshAutoConnectStatus();
        }

        /// <summary>우클릭 "기본서버 해제" — 자동연결 설정 제거.</summary>
        private void UnsetDefaultServer_Click(object sender, RoutedEventArgs e)
        {
            // The name and protocol values are deleted, while AutoConnectEnabled is written as
            // "false" rather than removed.
            RegistryTools.DeleteSetting(Global.APP_NAME, "AutoConnectServerName");
            RegistryTools.DeleteSetting(Global.APP_NAME, "AutoConnectProtocol");
            RegistryTools.SaveSetting(Global.APP_NAME, "AutoConnectEnabled", "false");

            string msg = Application.Current.TryFindResource("msg_auto_connect_unset") as string
                         ?? "자동연결 설정이 해제되었습니다.";
            string title = Application.Current.TryFindResource("menu_auto_connect_unset") as string ?? "자동연결 해제";

            MessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Information);

            RefreshAutoConnectStatus();
        }

        /// <summary>자동연결 서버 옆에 "[자동]" 표시.</summary>
        private void RefreshAutoConnectStatus()
        {
            // Missing registry values fall back to an empty name and protocol and "false" for
            // enabled, so no badge is shown.
            string autoName = (string)RegistryTools.GetSetting(Global.APP_NAME, "AutoConnectServerName", "");
            string autoEnabled = (string)RegistryTools.GetSetting(Global.APP_NAME, "AutoConnectEnabled", "false");
            string autoProtocol = (string)RegistryTools.GetSetting(Global.APP_NAME, "AutoConnectProtocol", "");

            string badge = Application.Current.TryFindResource("badge_auto_connect") as string ?? "[자동]";

            if (serverList != null)
            {
                foreach (ServerModel item in serverList)
                {
                    // Only a usable server gets a status here, so maintenance keeps its own; the badge
                    // needs the saved protocol too, as names repeat across protocols.
                    if (item.Is_active != (int)Server_IS_ACTIVE.TYPE.NORMAL || item.Is_status != (int)Server_IS_STATUS.TYPE.ON) continue;
                    // All three values must match, and the enabled flag is compared as the exact
                    // string "true".
                    if (autoEnabled == "true" && item.Name == autoName && autoProtocol == Global.selectedProtocol)
                    {
                        item.ServerStatus = "사용가능 " + badge;
                    }
                    else
                    {
                        item.ServerStatus = "사용가능";
                    }
                }
                // Skipped when no list has been loaded yet.
                ServerList.Items.Refresh();
            }
        }

        #endregion
    }
}

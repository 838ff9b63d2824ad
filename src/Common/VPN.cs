using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DotRas;
using Ikev2VPN.Models;
using Ikev2VPN.Rest;
using Ikev2VPN.Rest.request;
using Ikev2VPN.Rest.response;
using Ikev2VPN.V2ray;
using Ikev2VPN.Views;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// The connection adapter held in Global.vpnAdapter: one connection with the details the API
    /// handed out for it. IKEv2, SSTP, L2TP and PPTP go through the Windows dialer (VpnClient),
    /// OpenVPN through OpenVpnRouteSession, V2Ray through the engine (Global.singBox) and the
    /// system proxy. Global.IsConnected follows its state.
    /// </summary>
    public class VPN
    {
        private const int DIAL_TIMEOUT_MS = 90000;
        private const int V2RAY_CHECK_MS = 60000;

        public string Protocol { get; }
        public string ServerName { get; }
        /// <summary>
        /// The host name to dial; the server certificates of IKEv2 and SSTP are issued to it.
        /// </summary>
        public string Host { get; }
        public string UserName { get; }
        public string Password { get; }
        /// <summary>
        /// OpenVPN: the full path of the server's .ovpn file. V2Ray: the server's outbound.
        /// </summary>
        public string Config { get; }
        public string ServerIp { get; set; }
        public int V2Port { get; set; }
        public string V2Dns { get; set; }
        /// <summary>
        /// Why the last connect failed or the connection ended, for the user and the log.
        /// </summary>
        public string Failure { get; private set; }

        /// <summary>
        /// Raised, on a worker thread, when an established connection ends without a disconnect.
        /// </summary>
        public event Action Dropped;

        /// <summary>
        /// One dialer for the process: VpnClient wires its connection watcher only for the first
        /// instance that subscribes, so every connection goes through this one.
        /// </summary>
        internal static VpnClient RasClient;
        private static VPN dialing;

        private TaskCompletionSource<bool> dial;
        private OpenVpnRouteSession ovpn;
        private volatile bool up, stopping;
        private readonly Stopwatch sinceV2rayCheck = new Stopwatch();

        public VPN(string protocol, string serverName, string host, string userName, string password, string config)
        {
            Protocol = protocol;
            ServerName = serverName;
            Host = host;
            UserName = userName;
            Password = password;
            Config = config;
        }

        public bool IsReconnecting
        {
            get { return ovpn != null && ovpn.IsReconnecting; }
        }

        /// <summary>
        /// The server list of a protocol (one of Global.PROTOCOL_*); its first entry is the auto
        /// entry once IntroView has filled the lists.
        /// </summary>
        public static List<ServerModel> ServerList(string protocol)
        {
            switch (protocol)
            {
                case Global.PROTOCOL_IKEV2: return Global.IKEv2List;
                case Global.PROTOCOL_SSTP: return Global.SSTPList;
                case Global.PROTOCOL_L2TP: return Global.L2TPList;
                case Global.PROTOCOL_PPTP: return Global.PPTPList;
                case Global.PROTOCOL_OPENVPN: return Global.OpenVPNList;
                case Global.PROTOCOL_V2RAY: return Global.V2rayList;
                default: return new List<ServerModel>();
            }
        }

        /// <summary>
        /// The fastest pinged server of a protocol (Global.OPT_SERVER_*), null until a ping of
        /// that protocol has answered.
        /// </summary>
        public static ServerModel FastestServer(string protocol)
        {
            switch (protocol)
            {
                case Global.PROTOCOL_IKEV2: return Global.OPT_SERVER_IKEV2;
                case Global.PROTOCOL_SSTP: return Global.OPT_SERVER_SSTP;
                case Global.PROTOCOL_L2TP: return Global.OPT_SERVER_L2TP;
                case Global.PROTOCOL_PPTP: return Global.OPT_SERVER_PPTP;
                case Global.PROTOCOL_OPENVPN: return Global.OPT_SERVER_OPENVPN;
                case Global.PROTOCOL_V2RAY: return Global.OPT_SERVER_V2RAY;
                default: return null;
            }
        }

        private static GetStableServerRequest ServerReport(string protocol, string serverName, string serverIp)
        {
            return new GetStableServerRequest
            {
                protocol = protocol,
                server_name = serverName ?? "",
                server_ip = serverIp ?? "",
                app_version = Global.APP_VERSION,
                device = Global.OS_VERSION,
                username = Properties.Settings.Default.userid ?? ""
            };
        }

        /// <summary>
        /// Asks the API for the connection details of a server: the smart match of GetCheckServer
        /// with the VPN account, or, when that call fails, StartVpn's account. The auto entry (or
        /// no server) lets the API choose, starting from its first stable server. Null when the API
        /// gives nothing to connect with. Blocks on the network: call it off the UI thread.
        /// </summary>
        public static VPN Prepare(string protocol, ServerModel server)
        {
            RestService rest = RestService.Instance;
            bool auto = server == null || server.Id == 0;
            string name = auto ? "" : server.Name;
            if (auto)
            {
                GetServerListResponse stable = rest.GetStableServer(ServerReport(protocol, "", ""));
                if (stable != null && stable.Data != null && stable.Data.Count > 0) name = stable.Data[0].Name;
            }

            GetCheckServerResponse check = rest.GetCheckServer(new GetCheckServerRequest
            {
                server_name = name,
                server_protocol = protocol,
                // The user's Auto pick lets the API choose too, whichever server the ping put first.
                optimize_server = auto || Global.isAutoServer ? "1" : "0"
            });
            if (check != null && check.Result == 200)
            {
                string host = string.IsNullOrEmpty(check.Vpn_smart_match_hostname) ? check.Vpn_smart_match_ip : check.Vpn_smart_match_hostname;
                return new VPN(protocol, check.Vpn_smart_match_name, host, check.Vpn_username, check.Vpn_password,
                    protocol == Global.PROTOCOL_V2RAY ? check.Vpn_smart_match_v2config : OvpnFile(protocol, check.Vpn_smart_match_id, check.Vpn_smart_match_config))
                { ServerIp = check.Vpn_smart_match_ip, V2Port = check.Vpn_smart_match_v2port, V2Dns = check.Vpn_smart_match_v2dns };
            }

            if (auto) return null;
            StartVpnResponse start = rest.StartVpn(new StartVpnRequest());
            if (start == null || start.Result != 200) return null;
            return new VPN(protocol, server.Name, server.Hostdomain, start.Vpn_username, start.Vpn_password,
                protocol == Global.PROTOCOL_V2RAY ? server.V2Config : OvpnFile(protocol, server.Id, server.Config))
            { ServerIp = server.Hostip, V2Port = server.V2Port };
        }

        /// <summary>
        /// The .ovpn file IntroView writes for each OpenVPN server under Temp; written here from
        /// the reply when the server was not in the list.
        /// </summary>
        private static string OvpnFile(string protocol, int serverId, string config)
        {
            if (protocol != Global.PROTOCOL_OPENVPN) return "";
            string path = Path.GetFullPath(Path.Combine(IntroView.CONF_DIR_NAME, serverId + ".ovpn"));
            if (!File.Exists(path) && !string.IsNullOrEmpty(config))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, config);
            }
            return path;
        }

        /// <summary>
        /// Connects and completes with true once the tunnel is up, or false when it failed
        /// (Failure says why) or the token cancelled it.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationToken ct)
        {
            Failure = "";
            stopping = false;
            bool ok;
            try
            {
                if (Protocol == Global.PROTOCOL_OPENVPN) ok = await ConnectOpenVpnAsync(ct);
                else if (Protocol == Global.PROTOCOL_V2RAY) ok = await ConnectV2RayAsync(ct);
                else ok = await ConnectRasAsync(ct);
            }
            catch (Exception ex)
            {
                Failure = ex.Message;
                ok = false;
            }
            // A disconnect during the connect ends it as a cancel does.
            if (ok && !ct.IsCancellationRequested && !stopping)
            {
                up = true;
                SetConnected(true);
                ConnectionMonitor.Log("connected " + Protocol + " " + ServerName);
                return true;
            }
            if (ct.IsCancellationRequested || stopping) Failure = "cancelled";
            ConnectionMonitor.Log("connect " + Protocol + " " + ServerName + " failed: " + Failure);
            StopTunnel();
            return false;
        }

        /// <summary>
        /// The user's disconnect: ends the tunnel and tells the API (V2Ray's connection log is
        /// closed with the tunnel).
        /// </summary>
        public void Disconnect()
        {
            if (string.IsNullOrEmpty(Protocol)) return;
            stopping = true;
            dial?.TrySetResult(false);
            bool wasUp = up;
            up = false;
            StopTunnel();
            SetConnected(false);
            if (wasUp && Protocol != Global.PROTOCOL_V2RAY) RestService.Instance.DisconnectVPN(new LogOutRequest());
            ConnectionMonitor.Log("disconnected " + Protocol);
        }

        /// <summary>
        /// Called on each tick of ConnectionMonitor: notices a connection that ended by itself.
        /// </summary>
        public void CheckState()
        {
            if (!up || stopping) return;
            if (ovpn != null)
            {
                if (ovpn.IsReconnecting) ConnectionMonitor.NoteOpenVpnState(ConnectionMonitor.OvpnState.Reconnecting, "reconnecting");
                else if (ovpn.IsReady) ConnectionMonitor.NoteOpenVpnState(ConnectionMonitor.OvpnState.Connected, "ready");
                if (!ovpn.IsRunning) Lost(ovpn.Failure);
                else if (!ovpn.IsReady) ovpn.RequestCheck();
            }
            else if (Protocol == Global.PROTOCOL_V2RAY)
            {
                if (!Global.singBox.IsRunning) Lost("the V2Ray engine ended");
                else if (sinceV2rayCheck.ElapsedMilliseconds > V2RAY_CHECK_MS) CheckV2rayLog();
            }
            else if (ConnectionMonitor.IsRasConnected(Global.APP_NAME) == false && !RasClient.isConnected())
            {
                Lost("the dialed connection ended");
            }
        }

        private void Lost(string why)
        {
            if (!up || stopping) return;
            up = false;
            Failure = why;
            ConnectionMonitor.Log("connection lost " + Protocol + ": " + why);
            StopTunnel();
            SetConnected(false);
            Dropped?.Invoke();
        }

        /// <summary>
        /// DNS protection follows on a worker, since it can wait on WMI and on its lock.
        /// </summary>
        private static void SetConnected(bool connected)
        {
            Global.IsConnected = connected;
            DnsGuard.SetAppConnected(connected);
            Task.Run(() => DnsProtectionManager.SyncWithConnection());
        }

        private void StopTunnel()
        {
            if (Protocol == Global.PROTOCOL_OPENVPN)
            {
                if (ovpn == null) return;
                ovpn.Stop();
                ConnectionMonitor.ForgetOpenVpn();
            }
            else if (Protocol == Global.PROTOCOL_V2RAY)
            {
                VpnClient.Proxy.RemoveProxy();
                Global.singBox.Stop();
                string id = Global.v2rayActID;
                Global.v2rayActID = "";
                if (!string.IsNullOrEmpty(id)) RestService.Instance.DisconnectV2ray(new DisconnectV2rayRequest { acctuniqueid = id });
            }
            else if (RasClient != null)
            {
                RasClient.DisConnect();
            }
        }

        // ---------------- IKEv2, SSTP, L2TP, PPTP ----------------

        private static VpnClient Ras()
        {
            if (RasClient == null)
            {
                RasClient = new VpnClient();
                RasClient.SubscribeEvent();
                RasClient.Connected += isConnect => { VPN v = dialing; if (v != null) v.OnRasConnected(isConnect); };
                RasClient.vpnConnector.StateChanged += (s, e) => { VPN v = dialing; if (v != null) v.OnRasState(e); };
            }
            return RasClient;
        }

        private async Task<bool> ConnectRasAsync(CancellationToken ct)
        {
            // The roots the server certificates of IKEv2 and SSTP chain to.
            if (Protocol == Global.PROTOCOL_IKEV2 || Protocol == Global.PROTOCOL_SSTP)
                CertificateManager.EnsureAllCertificates();

            VpnClient client = Ras();
            client.NewRasEntry(UserName, Host, Password, Protocol);
            using (RasPhoneBook book = new RasPhoneBook())
            {
                book.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User));
                RasEntry entry = book.Entries[Global.APP_NAME];
                // A removed entry is made again with the protocol's settings.
                if (entry != null && !RasEntryGuard.Check(book, entry, Protocol))
                    client.NewRasEntry(UserName, Host, Password, Protocol);
            }

            dial = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            dialing = this;
            client.Connect();
            using (ct.Register(() => dial.TrySetResult(false)))
            {
                Task done = await Task.WhenAny(dial.Task, Task.Delay(DIAL_TIMEOUT_MS));
                if (done != dial.Task && dial.TrySetResult(false)) Failure = "no answer from the dialer";
                return dial.Task.Result;
            }
        }

        private void OnRasConnected(bool isConnect)
        {
            if (isConnect)
            {
                // A dial that ends up connected after it was cancelled, timed out or disconnected
                // is hung up.
                if (!dial.TrySetResult(true) && !dial.Task.Result) RasClient.DisConnect();
                return;
            }
            if (!dial.Task.IsCompleted) { Failure = "disconnected while dialing"; dial.TrySetResult(false); }
            else Lost("the dialed connection ended");
        }

        /// <summary>
        /// A dial error is noted for the diagnostics and the server reported as failed.
        /// </summary>
        private void OnRasState(StateChangedEventArgs e)
        {
            if (e.ErrorCode == 0 && e.ErrorMessage == null) return;
            Failure = e.ErrorMessage ?? ("error " + e.ErrorCode);
            DiagExtras.NoteRasError(Protocol, Global.APP_NAME, e.ErrorCode.ToString(), e.ErrorMessage);
            if (dial.TrySetResult(false)) ReportFailed();
        }

        private void ReportFailed()
        {
            GetStableServerRequest report = ServerReport(Protocol, ServerName, ServerIp ?? Host);
            Task.Run(() => RestService.Instance.GetReportFailedServer(report));
        }

        // ---------------- OpenVPN ----------------

        private async Task<bool> ConnectOpenVpnAsync(CancellationToken ct)
        {
            ovpn = new OpenVpnRouteSession();
            ConnectionMonitor.NoteOpenVpnState(ConnectionMonitor.OvpnState.Connecting, "start");
            // openvpn.exe ships beside the program; the session refuses one from anywhere else.
            if (!ovpn.Start("openvpn.exe", Config, UserName, Password))
            {
                Failure = ovpn.Failure;
                return false;
            }
            Stopwatch sw = Stopwatch.StartNew();
            while (!ovpn.IsReady)
            {
                if (ct.IsCancellationRequested) return false;
                if (!ovpn.IsRunning || sw.ElapsedMilliseconds > DIAL_TIMEOUT_MS)
                {
                    Failure = ovpn.Failure;
                    ReportFailed();
                    return false;
                }
                ConnectionMonitor.NoteOpenVpnState(ovpn.IsReconnecting ? ConnectionMonitor.OvpnState.Reconnecting : ConnectionMonitor.OvpnState.Connecting, ovpn.Failure);
                ovpn.RequestCheck();
                await Task.Delay(500);
            }
            ConnectionMonitor.NoteOpenVpnState(ConnectionMonitor.OvpnState.Connected, "ready");
            return true;
        }
    
        // ---------------- V2Ray ----------------

        /// <summary>
        /// Engine up with the server's outbound and the office names, the system proxy on its
        /// local inbound, then the connection logged with the API (its id kept in
        /// Global.v2rayActID).
        /// </summary>
        private async Task<bool> ConnectV2RayAsync(CancellationToken ct)
        {
            // Office names are looked up while the system proxy is still the user's.
            LanHosts.Refresh(3000);
            SingBoxManager engine = Global.singBox;
            if (!engine.Start(Config, V2Port, V2Dns, LanHosts.Entries()))
            {
                Failure = engine.Failure;
                return false;
            }
            Stopwatch sw = Stopwatch.StartNew();
            while (!engine.IsListening())
            {
                if (ct.IsCancellationRequested) return false;
                if (!engine.IsRunning || sw.ElapsedMilliseconds > DIAL_TIMEOUT_MS)
                {
                    string[] log = SingBoxManager.RecentLog.ToArray();
                    Failure = "The V2Ray engine ended: " + (log.Length > 0 ? log[log.Length - 1] : "");
                    ReportFailed();
                    return false;
                }
                await Task.Delay(200);
            }
            VpnClient.Proxy.SetProxy("127.0.0.1:" + engine.LocalPort);
            AddConnectionResponse added = RestService.Instance.AddV2rayLog(new AddConnectionRequest
            {
                server_ip = ServerIp ?? Host,
                request_id = Guid.NewGuid().ToString("N")
            });
            // A refused log fails the connect as a refused check ends it; no reply leaves it be.
            if (added != null && added.Result != 200)
            {
                Failure = "the server refused the V2Ray connection (" + added.Result + ")";
                return false;
            }
            Global.v2rayActID = added != null ? added.Acctuniqueid ?? "" : "";
            sinceV2rayCheck.Restart();
            return true;
        }

        /// <summary>
        /// Tells the API the logged connection is still in use; a reply other than 200 means the
        /// API no longer accepts it (account ended or used elsewhere), which ends the connection.
        /// No reply leaves it be.
        /// </summary>
        private void CheckV2rayLog()
        {
            sinceV2rayCheck.Restart();
            string id = Global.v2rayActID;
            if (string.IsNullOrEmpty(id)) return;
            CheckConnectionResponse check = RestService.Instance.CheckV2rayLog(new CheckConnectionRequest { acctuniqueid = id });
            if (check != null && check.Result != 200) Lost("the server ended the V2Ray connection (" + check.Result + ")");
        }
    }
}

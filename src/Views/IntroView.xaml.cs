/*
 * Runs the startup sequence of the client on this page. On load it checks for the TAP adapter and
 * offers to install it; initApp then may run a PowerShell command that unbinds IPv6 from the main
 * adapter, obtains a session and checks the app version. Through checkAppStatus it then either
 * logs in automatically or navigates to LoginView. Failed calls in checkAppStatus, InitServer and
 * WaitApi go through initRestService, which steps Global.serverIndex through 0 to 4 and builds a
 * new RestService. After an automatic login, InitServer fills the per-protocol server lists in
 * Global and pingServersAsync records the fastest server of each protocol. The constructor must
 * set Global.OS_VERSION first, since initApp and InstallAdapter read it.
 */
using System.Collections.Generic;
using System;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Documents;
using System.Windows.Controls;
using Ikev2VPN.Rest;
using System.Net.NetworkInformation;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Ikev2VPN.Rest.request;
using Ikev2VPN.Rest.response;
using Ikev2VPN.Common;
using System.Linq;
using Ikev2VPN.Models;
using System.Management;
using System.Text;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Reflection;

namespace Ikev2VPN.Views
{
    /// <summary>
    /// Lógica de interacción para IntroView.xaml
    /// </summary>
    public partial class IntroView : Page
    {
        /// <summary>
        /// Folder, relative to the working directory, where InitServer writes one .ovpn file per
        /// OpenVPN server.
        /// </summary>
        public const string CONF_DIR_NAME = "Temp";
         /// <summary>
         /// Matched with Contains against Global.OS_VERSION, so "Windows 7 Service Pack 1" matches
         /// WIN_7 and "Windows 8.1" matches WIN_8.
         /// </summary>
         public const string WIN_7 = "7";
        public const string WIN_8 = "8";
        public static string TapPath
        {
            // Built from the current working directory, not the executable's folder, so the TAP
            // installers are found only when the app is started from its own folder.
            get { return Directory.GetCurrentDirectory()+"\\Tap"; }
        }
        private MainWindow mainForm;
        private RestService restClient = RestService.Instance;
        /// <summary>
        /// Shared by every WaitApi call on this page, so the unreachable hint appears at most once
        /// per unbroken run of failures and is cleared on the next success.
        /// </summary>
        private bool _apiHintShown = false;
        /// <summary>
        /// Measures how long the current run of failed API calls has lasted. It starts on the first
        /// failure and is reset after a success.
        /// </summary>
        private readonly Stopwatch _apiWait = new Stopwatch();
        public IntroView(MainWindow mainForm)
        {
            InitializeComponent();
            this.mainForm = mainForm;
            // OS detection has to happen here, before Page_Loaded, because initApp and the TAP
            // installer choice read Global.OS_VERSION.
            tbVersion.Text = VpnClient.getAppName();

            VpnClient.Proxy.RemoveProxy();
            Global.OS_VERSION = getOSInfo();
            // getOSInfo returns strings such as "Windows 11", so this flag is set only when the
            // WMI caption identified Windows 11.
            if (Global.OS_VERSION.Contains("Windows 11"))
            {
                Global.IsWindows11 = true;
            }
            
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            
            // The TAP check runs before anything else. When the adapter is missing,
            // InstallTapAdapter prompts the user and then calls initApp itself, so initApp runs
            // once on either path.
            if (!CheckAdapter())
            {
                InstallTapAdapter();
            }
            else
            {
                initApp();
            }


        }

        private async void initApp()
        {
            // The IPv6 change starts a PowerShell process and waits for it, so it runs on a worker
            // thread to keep the page responsive.
            if (!Global.OS_VERSION.Contains("7") || Global.OS_VERSION.Contains("8"))
            {
                await Task.Run(() =>
                {
                    DisableIpv6();
                });
            }

            //앱 최초설치시만.
            if (!Properties.Settings.Default.isFirst)
            {

                // WaitApi keeps retrying until GetSession returns a response, so response is never
                // null here. The isFirst flag is set only after a session has been saved.
                GetSessionResponse response = await Task.Run(() => WaitApi(() => restClient.GetSession()));
                Properties.Settings.Default.sessionid = response.Sessionid;
                Properties.Settings.Default.csrftoken = response.Csrftoken;
                Properties.Settings.Default.isFirst = true;
                Properties.Settings.Default.Save();
            }

            // This runs even right after the first-install branch above, so a session that came
            // back with an empty id is requested again.
            if (string.IsNullOrEmpty(Properties.Settings.Default.sessionid))
            {
                GetSessionResponse response = await Task.Run(() => WaitApi(() => restClient.GetSession()));
                Properties.Settings.Default.sessionid = response.Sessionid;
                Properties.Settings.Default.csrftoken = response.Csrftoken;
                Properties.Settings.Default.Save();
            }
            

            //버전 업데이트
            if (await Task.Run(() =>checkUpdate()))
            {
                SimpleDialog dialog = new SimpleDialog(mainForm);
                dialog.Message = (string)Application.Current.Resources["text_update_alert"];
                dialog.Type = SimpleDialog.AlertType.ALERT;
                dialog.BtnConfirmVisible = true;
                dialog.BtnCancelVisible = true;
                dialog.btnConfirm.Click += (s, a) =>
                {
                    // Confirming opens the download page on Global.BASE_URL and shuts the app
                    // down, so checkAppStatus is not reached on this path.
                    Process.Start(Global.BASE_URL + "/download/windows");
                    Application.Current.Shutdown();
                };

                dialog.btnCancel.Click += (s, a) =>
                {
                    dialog.Hide();
                    // Cancel continues startup exactly as if no update were pending.
                    checkAppStatus();
                };

                dialog.Show();

            }
            else
            {
                checkAppStatus();
            }
        }

        /// <summary>
        /// Reads the Caption of the first Win32_OperatingSystem instance through WMI and returns
        /// "Unknown" when there is none.
        /// </summary>
        private string GetWindowVersion()
        {
            object name;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection found = searcher.Get())
                name = (from x in found.Cast<ManagementObject>()
                            select x.GetPropertyValue("Caption")).FirstOrDefault();
            if (name != null )
            {
                return name.ToString();
            }
            else
            {
                return "Unknown";
            }
        }
        
        
 
        internal static string GetUUIDCommand()
        {
            // The id from DeviceIdManager is sent as both device_uuid and titanappid in the
            // auto-login request.
            return DeviceIdManager.GetOrCreateDeviceId("");
        }


        private void checkAppStatus()
        {
            // Without the autoLogin setting the method goes straight to LoginView at the end.
            if (Properties.Settings.Default.autoLogin)
            {
                CheckLoginRequest request = new CheckLoginRequest();

                request.device_type = "Windows";
                request.app_version = Global.APP_VERSION;
                request.device_uuid = GetUUIDCommand();
                request.titanappid = request.device_uuid;

                int retryCnt = 0;
                // On a null response the loop below rotates to the next server and retries. The
                // counter allows at most four CheckLogin calls in total: the first call plus three
                // retries. Reaching server index 4 during retries sends the user to LoginView at
                // once. Example: starting at index 2, the first retry moves to 3, and the next
                // pass finds index 3, moves to 4 and calls again. If that call also fails, the
                // following pass finds index 4 and navigates.
                CheckLoginResponse response = restClient.CheckLogin(request);

                while (response == null)
                {
                   

                    Debug.WriteLine(retryCnt);
                    if(retryCnt >= 3)
                        break;

                    if (Global.serverIndex == 4)
                    {
                        NavigationService.Navigate(new LoginView(mainForm));
                        return;
                    }
                    initRestService();
                    response = restClient.CheckLogin(request);

                    retryCnt++;
                }

                // The URL of whichever server was last in use is saved even when every attempt
                // failed.
                RegistryTools.SaveSetting(Global.APP_NAME, "API_URL", Global.USED_BASE_URL);
                
                // A response other than null with Result 200 is the only path to MainView. Any
                // other result falls through to LoginView.
                if (response != null && response.Result == 200)
                {
                    // 로그인 성공 시 서버가 내려 준 DNS 보호 정책을 전역 상태로 반영한다.
                    DnsProtectionManager.ApplyServerPolicy(response.Dns_protect);

                    // Notices and server lists are loaded before MainView is created, so the new
                    // page finds them already in Global.
                    ApplyNotices(response.User_notice, response.Common_notice);

                    InitServer();
                    NavigationService.Navigate(new MainView(mainForm));
                    return;
                }
                
            }

            NavigationService.Navigate(new LoginView(mainForm));
        }

        /// <summary>
        /// Keeps the newest of the user and common notices in Global.noticeModel and flags it as
        /// new when its id is above the stored NOTICE_ID; LoginView does the same after a login.
        /// </summary>
        internal static void ApplyNotices(List<NoticeModel> uNotice, List<NoticeModel> cNotice)
        {
            // noticeID is the last notice id stored in the registry (0 when unset).
            // currentNoticeID is the user notice id, but only when that notice is new.
            var noticeID = 0;
            var currentNoticeID = 0;

            if ((int)RegistryTools.GetSetting(Global.APP_NAME, "NOTICE_ID", 0) != 0)
                noticeID = (int)RegistryTools.GetSetting(Global.APP_NAME, "NOTICE_ID", 0);

            if (uNotice != null && uNotice.Count > 0)
            {
                Global.noticeModel = uNotice[0];

                // Example: stored id 5, user notice 7 and common notice 6 give noticeModel = user
                // notice, currentNoticeID = 7, and the common notice does not replace it because 7
                // is not below 6. With user notice 4 instead, currentNoticeID stays 0, so the
                // common notice 6 replaces the user notice and both flag checks rely on 6 > 5.
                if (uNotice[0].Id > noticeID)
                {
                    currentNoticeID = uNotice[0].Id;
                    Global.isNewNotice = true;
                }

            }

            if (cNotice != null && cNotice.Count > 0)
            {
                if (Global.noticeModel != null)
                {
                    if (currentNoticeID < cNotice[0].Id)
                        Global.noticeModel = cNotice[0];
                }
                else
                {
                    Global.noticeModel = cNotice[0];
                }

                // isNewNotice is only ever set to true here. When both lists are empty,
                // Global.noticeModel and the flag keep their earlier values.
                if (cNotice[0].Id > noticeID)
                    Global.isNewNotice = true;
            }
        }

        internal static void InitServer()
        {
            int retryCnt = 0;
            // The request is retried up to three more times (four calls in all), rotating the
            // server each time. If all of them fail, the lists are still rebuilt and hold only the
            // automatic entries.
            GetServerListResponse response = RestService.Instance.GetServerList(new GetServerListRequest());
            while (response == null)
            {
                if (retryCnt == 3)
                    break;

                initRestService();
                response = RestService.Instance.GetServerList(new GetServerListRequest());

                retryCnt++;
            }
            
            var serverList = response == null ? null : response.Data;

            // Every list is replaced, not cleared, so calling InitServer again discards earlier
            // entries and selections made from the old lists.
            Global.IKEv2List = new List<ServerModel>();
            Global.SSTPList = new List<ServerModel>();
            Global.L2TPList = new List<ServerModel>();
            Global.PPTPList = new List<ServerModel>();
            Global.OpenVPNList = new List<ServerModel>();
            Global.V2rayList = new List<ServerModel>();

            Global.TotalServerList = new List<ServerModel>();

            // getAutoServer builds a new object on each call, so each protocol list gets its own
            // automatic entry at index 0.
            Global.IKEv2List.Insert(0, getAutoServer());
            Global.SSTPList.Insert(0, getAutoServer());
            Global.L2TPList.Insert(0, getAutoServer());
            Global.PPTPList.Insert(0, getAutoServer());
            Global.OpenVPNList.Insert(0, getAutoServer());
            Global.V2rayList.Insert(0, getAutoServer());


            if (serverList == null)
                return;

            for (int i = 0; i < serverList.Count; i++)
            {
                serverList[i].Telecom = "";

                // Protocol is matched by substring, so a server whose Protocol names several
                // protocols goes into each matching list. It is added to TotalServerList once.
                if (serverList[i].Protocol.Contains("IKEV2"))
                    Global.IKEv2List.Add(serverList[i]);

                if (serverList[i].Protocol.Contains("SSTP"))
                    Global.SSTPList.Add(serverList[i]);

                if (serverList[i].Protocol.Contains("PPTP"))
                    Global.PPTPList.Add(serverList[i]);

                if (serverList[i].Protocol.Contains("L2TP"))
                    Global.L2TPList.Add(serverList[i]);

                if (serverList[i].Protocol.Contains("OPENVPN"))
                {
                    // An OpenVPN server is listed only if its config could be written to
                    // Temp\<Id>.ovpn. A write failure silently leaves it out of OpenVPNList,
                    // though it still goes into TotalServerList.
                    try
                    {
                        Directory.CreateDirectory(CONF_DIR_NAME);
                        File.WriteAllText(Path.Combine(CONF_DIR_NAME, serverList[i].Id.ToString() + ".ovpn"), serverList[i].Config);
                        Global.OpenVPNList.Add(serverList[i]);
                    }
                    catch { }

                }

                if (serverList[i].Protocol.Contains("V2RAY"))
                    Global.V2rayList.Add(serverList[i]);

                Global.TotalServerList.Add(serverList[i]);
            }
            // The returned task is not awaited, so InitServer returns while the servers are still
            // being pinged, and ping and label values fill in afterwards.
            pingServersAsync();
        }

        /// <summary>
        /// Pings the servers in TotalServerList one at a time, each with a 1000 ms timeout followed
        /// by a 100 ms pause. It stores each server's Ping and Telecom label, and for each protocol
        /// keeps the server with the lowest round trip in the matching Global.OPT_SERVER_* field.
        /// </summary>
        private static async Task pingServersAsync()
        {
            Console.WriteLine(DateTime.Now);
            var serverList = Global.TotalServerList;
            // The 100000 ms starting values act as "none found yet". They are also the Ping value
            // given to servers that cannot be reached, so such servers never win the comparison.
            double optPingTimeIKEV2 = 100000;//ms
            double optPingTimeOPENVPN = 100000;//ms
            double optPingTimeV2RAY = 100000;//ms
            double optPingTimeL2TP = 100000;//ms
            double optPingTimeSSTP = 100000;//ms
            double optPingTimePPTP = 100000;//ms

            for (int i = 0; i < serverList.Count; i++)
            {
                serverList[i].Telecom = "";
                // Each ping is awaited before the loop moves on, so the lambda's capture of i
                // always sees the current index.
                await Task.Run(() =>
                        {
                            try
                            {
                                PingReply pingReply;
                                using (Ping ping = new Ping()) pingReply = ping.Send(serverList[i].Hostdomain, 1000);
                                if (pingReply != null)
                                {
                                    // A reply with a round trip of 0 is treated as unreachable. A
                                    // reply that timed out or failed reports 0, so this branch
                                    // covers those replies too.
                                    if (pingReply.RoundtripTime == 0)
                                    {
                                        serverList[i].Ping = 100000;
                                        serverList[i].Telecom = "Not reachable";
                                    }
                                    else
                                    {
                                        serverList[i].Ping = pingReply.RoundtripTime;

                                        serverList[i].Telecom = pingReply.RoundtripTime.ToString() + "ms";
                                        if (serverList[i].Protocol.Contains("IKEV2"))
                                        {
                                            // The strict less-than keeps the first server found on
                                            // a tie. Example: two IKEV2 servers at 40 ms leave the
                                            // earlier one in OPT_SERVER_IKEV2. When no server of a
                                            // protocol answers, the matching OPT_SERVER field
                                            // keeps whatever value it had before.
                                            if (pingReply.RoundtripTime < optPingTimeIKEV2)
                                            {
                                                optPingTimeIKEV2 = pingReply.RoundtripTime;
                                                Global.OPT_SERVER_IKEV2 = serverList[i];
                                            }
                                        }

                                        if (serverList[i].Protocol.Contains("SSTP"))
                                        {
                                            if (pingReply.RoundtripTime < optPingTimeSSTP)
                                            {
                                                optPingTimeSSTP = pingReply.RoundtripTime;
                                                Global.OPT_SERVER_SSTP = serverList[i];
                                            }
                                        }

                                        if (serverList[i].Protocol.Contains("PPTP"))
                                        {
                                            if (pingReply.RoundtripTime < optPingTimePPTP)
                                            {
                                                optPingTimePPTP = pingReply.RoundtripTime;
                                                Global.OPT_SERVER_PPTP = serverList[i];
                                            }
                                        }

                                        if (serverList[i].Protocol.Contains("L2TP"))
                                        {
                                            if (pingReply.RoundtripTime < optPingTimeL2TP)
                                            {
                                                optPingTimeL2TP = pingReply.RoundtripTime;
                                                Global.OPT_SERVER_L2TP = serverList[i];
                                            }
                                        }

                                        if (serverList[i].Protocol.Contains("OPENVPN"))
                                        {
                                            if (pingReply.RoundtripTime < optPingTimeOPENVPN)
                                            {
                                                optPingTimeOPENVPN = pingReply.RoundtripTime;
                                                Global.OPT_SERVER_OPENVPN = serverList[i];
                                            }
                                        }

                                        if (serverList[i].Protocol.Contains("V2RAY"))
                                        {
                                            if (pingReply.RoundtripTime < optPingTimeV2RAY)
                                            {
                                                optPingTimeV2RAY = pingReply.RoundtripTime;
                                                Global.OPT_SERVER_V2RAY = serverList[i];
                                            }
                                        }

                                        Console.WriteLine(DateTime.Now);
                                    }

                                }


                            }
                            catch (Exception e)
                            {

                                // Ping.Send throws, for example when Hostdomain cannot be
                                // resolved, and such servers get the same unreachable values as a
                                // zero round trip.
                                serverList[i].Ping = 100000;
                                serverList[i].Telecom = "Not reachable";
                                Console.WriteLine(e.ToString());
                            }
                        });

                // A delay, not a sleep: the loop resumes on the UI thread when started from it.
                await Task.Delay(100);
            }
        }

        private static ServerModel getAutoServer()
        {
            // The automatic entry has an empty Hostdomain and is not part of TotalServerList, so
            // it is never pinged.
            ServerModel serverModel = new ServerModel
            {
                Hostdomain = "",
                Country = "KR",
                CountryImage = "../Resources/m-flag-korea.png",
                Name = (string)Application.Current.Resources["text_auto_server"],
                Is_active = 1,
                ServerStatus = "사용가능",
                Is_status = 1
            };
            return serverModel;
        }



        /// <summary>
        /// API 호출이 성공할 때까지 1초 간격으로 다음 서버로 바꿔 가며 반복한다.
        /// 20초가 넘도록 실패하면 로그를 남기고 tbStatus 에 안내 문구를 보여주며,
        /// 이후 성공하면 상태 문구를 되돌린다.
        /// </summary>
        private T WaitApi<T>(Func<T> call) where T : class
        {
            // The first attempt is made immediately, so a call that succeeds costs no delay. An
            // exception counts the same as a null result.
            T response = null;
            try { response = call(); } catch { response = null; }

            // There is no attempt limit: the loop ends only when a call returns something other
            // than null. Callers therefore get a response that is never null, and the method must
            // not run on the UI thread because of Thread.Sleep.
            while (response == null)
            {
                if (!_apiWait.IsRunning) _apiWait.Start();
                // Example: with the stopwatch started at the first failure and one second between
                // attempts, the hint appears on the pass about 20 seconds later and is not shown
                // again during that run.
                if (!_apiHintShown && _apiWait.Elapsed.TotalSeconds >= 20)
                {
                    _apiHintShown = true;
                    try { ConnectionMonitor.Log("api unreachable at startup >20s (last " + Global.USED_BASE_URL + ")"); } catch { }
                    try
                    {
                        // WaitApi runs on a worker thread, so the status text is changed through
                        // the page's Dispatcher.
                        Dispatcher.BeginInvoke((Action)(() => { tbStatus.Text = ApiWaitText(); }));
                    }
                    catch { }
                }

                Thread.Sleep(1000);
                // The next server is used for the following attempt, and the loop keeps going back
                // to index 0 after index 4.
                initRestService();
                try { response = call(); } catch { response = null; }
            }
            // Reset also stops the stopwatch, so the next run of failures measures its 20 seconds
            // from zero.
            _apiWait.Reset();
            if (_apiHintShown)
            {
                _apiHintShown = false;
                try { Dispatcher.BeginInvoke((Action)(() => { tbStatus.Text = "Session Checking..."; })); } catch { }
            }
            return response;
        }

        private static string ApiWaitText()
        {
            // The message follows the current thread's culture: Korean and Chinese get their own
            // text and every other language gets English.
            var lang = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            if (lang == "ko")
                return "IxsaTix 서버에 연결하지 못하고 있습니다.\n① 휴대폰 핫스팟에 PC 를 연결해 다시 실행해 보세요.\n② 핫스팟에서 되면 공유기·광모뎀 전원을 1분 껐다 켜 주세요.\n③ 그래도 안 되면 고객센터로 알려 주세요. (계속 다시 시도 중)";
            if (lang == "zh")
                return "无法连接 IxsaTix 服务器。\n① 请把电脑连到手机热点后再打开。\n② 热点能用的话，请把路由器和光猫断电 1 分钟后再开。\n③ 仍不行请联系客服。（正在继续重试）";
            return "Cannot reach the IxsaTix servers.\n1. Connect this PC to a phone hotspot and try again.\n2. If the hotspot works, power off your router and modem for 1 minute.\n3. If it still fails, contact support. (Still retrying)";
        }

        /// <summary>
        /// Steps Global.serverIndex through 0, 1, 2, 3, 4 and back to 0. Example: 4 becomes 0 and 2
        /// becomes 3.
        /// </summary>
        private static void initRestService()
        {
            if (Global.serverIndex == 4)
                Global.serverIndex = 0;
            else
                Global.serverIndex++;

            //Assigned Next Index Server
            new RestService();

        }

        private void DisableIpv6()
        {
            // The first adapter that is up and is not loopback, a tunnel, a Hyper-V vEthernet
            // switch or any adapter described as virtual is treated as the main connection.
            // Without such an adapter, nothing is changed.
            var mains = NetworkInterface.GetAllNetworkInterfaces().
                            Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && x.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            && x.OperationalStatus == OperationalStatus.Up
                            && !x.Name.StartsWith("vEthernet")
                            && !x.Description.Contains("Virtual"));
            NetworkInterface main = mains.FirstOrDefault();
            if (main == null)
                return;

            ProcessStartInfo processInfo = new ProcessStartInfo();
            Process process = new Process();

            processInfo.FileName = "powershell";
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = false;
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardInput = true;
            processInfo.RedirectStandardError = true;

            process.EnableRaisingEvents = false;

            process.StartInfo = processInfo;

            process.Start();
            // The adapter name comes from the system and goes into a command line, so
            // QuotePowerShell turns it into a single-quoted literal.
            process.StandardInput.Write("Disable-NetAdapterBinding -Name " + QuotePowerShell(main.Name) + " -ComponentID ms_tcpip6" + Environment.NewLine);
            process.StandardInput.Close();

            // ReadToEnd blocks until PowerShell exits, which happens once stdin is closed above;
            // stderr is drained meanwhile so a full error pipe cannot stall PowerShell.
            process.StandardError.ReadToEndAsync();
            // The output is only written to the console, and a failure of the command does not
            // stop startup.
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();
            StringBuilder sb = new StringBuilder();
            sb.Append("[Result Info]" + DateTime.Now + "\r\n");
            sb.Append(result);
            sb.Append("\r\n");
            Console.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Builds a PowerShell single-quoted string by doubling every character PowerShell accepts
        /// as a single quote, including the typographic variants. Example: Wi'Fi becomes 'Wi''Fi'.
        /// A null value gives ''.
        /// </summary>
        private static string QuotePowerShell(string value)
        {
            StringBuilder quoted = new StringBuilder("'");
            foreach (char ch in value ?? "")
            {
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                    quoted.Append(ch);
                quoted.Append(ch);
            }
            quoted.Append("'");
            return quoted.ToString();
        }

        private bool checkUpdate()
        {
            

            // The executing assembly's file version is what the server compares against.
            string fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

            CheckVersionRequest request = new CheckVersionRequest();
            request.version_code = fileVersion;

            // WaitApi never returns null, so response.Result below can be read without a check.
            CheckVersionResponse response = WaitApi(() => restClient.CheckVersion(request));

            RegistryTools.SaveSetting(Global.APP_NAME, "API_URL", Global.USED_BASE_URL);

            int result = response.Result;
            string version_code = response.Version_Code;
            string version_alert = (string)RegistryTools.GetSetting(Global.APP_NAME, "VERSION_CODE", "");

            // Result 300 marks the installed version as older than the server's. The prompt is
            // shown only once per server version code, tracked through VERSION_CODE in the
            // registry. Example: stored "1.2" and server "1.2" give false, while server "1.3"
            // stores "1.3" and returns true.
            if (result ==300)
            {
                Global.isLowVersion = true;
                if (version_alert.Equals(version_code))
                {
                    return false;
                }

                RegistryTools.SaveSetting(Global.APP_NAME, "VERSION_CODE", version_code);

                return true;
            }

            // Any other result, including an error code, clears the low-version flag and skips the
            // prompt.
            Global.isLowVersion = false;
            return false;
        }
        /// <summary>
        /// Maps Environment.OSVersion to a name such as "Windows 10", adds the service pack text
        /// when present, and returns an empty string for unrecognised versions.
        /// </summary>
        private static string getOSInfo()
        {
            
            //Get Operating system information.
            OperatingSystem os = Environment.OSVersion;
            //Get version information about the os.
            Version vs = os.Version;

            //Variable to hold our return value
            string operatingSystem = "";

            // PlatformID.Win32Windows is the 95/98/Me family; every other Windows version reports
            // Win32NT below.
            if (os.Platform == PlatformID.Win32Windows)
            {
                //This is a pre-NT version of Windows
                switch (vs.Minor)
                {
                    case 0:
                        operatingSystem = "95";
                        break;
                    case 10:
                        if (vs.Revision.ToString() == "2222A")
                            operatingSystem = "98SE";
                        else
                            operatingSystem = "98";
                        break;
                    case 90:
                        operatingSystem = "Me";
                        break;
                    default:
                        break;
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                switch (vs.Major)
                {
                    case 3:
                        operatingSystem = "NT 3.51";
                        break;
                    case 4:
                        operatingSystem = "NT 4.0";
                        break;
                    case 5:
                        if (vs.Minor == 0)
                            operatingSystem = "2000";
                        else
                            operatingSystem = "XP";
                        break;
                    // Windows 10 and 11 can report version 6.2 through Environment.OSVersion when
                    // the application has no compatibility manifest. That is why each 6.x branch
                    // after Vista reads the WMI caption and lets it override the version number.
                    case 6:
                        if(vs.Minor == 0)
                        {
                            operatingSystem = "Vista";
                        }
                        else if(vs.Minor == 1)
                        {
                            operatingSystem = "7";

                            object name;
                            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                            using (ManagementObjectCollection found = searcher.Get())
                                name = (from x in found.Cast<ManagementObject>()
                                            select x.GetPropertyValue("Caption")).FirstOrDefault();
                            var osVersion = name != null ? name.ToString() : "Unknown";
                            if (osVersion.Contains("Windows 10"))
                            {
                                operatingSystem = "10";
                            }
                            else if (osVersion.Contains("Windows 11"))
                            {
                                operatingSystem = "11";
                            }
                        }
                        else if(vs.Minor == 2)
                        {
                            operatingSystem = "8";
                            object name;
                            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                            using (ManagementObjectCollection found = searcher.Get())
                                name = (from x in found.Cast<ManagementObject>()
                                            select x.GetPropertyValue("Caption")).FirstOrDefault();
                            var osVersion = name != null ? name.ToString() : "Unknown";
                            if (osVersion.Contains("Windows 10"))
                            {
                                operatingSystem = "10";
                            }
                            else if (osVersion.Contains("Windows 11"))
                            {
                                operatingSystem = "11";
                            }
                        }
                        else
                        {
                            operatingSystem = "8.1";
                            object name;
                            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                            using (ManagementObjectCollection found = searcher.Get())
                                name = (from x in found.Cast<ManagementObject>()
                                            select x.GetPropertyValue("Caption")).FirstOrDefault();
                            var osVersion = name != null ? name.ToString() : "Unknown";
                            if (osVersion.Contains("Windows 10"))
                            {
                                operatingSystem = "10";
                            }
                            else if (osVersion.Contains("Windows 11"))
                            {
                                operatingSystem = "11";
                            }
                        }
                        break;
                    // Major version 10 covers Windows 11 too, so this branch yields "Windows 10"
                    // and Global.IsWindows11 stays false unless a 6.x branch matched the caption.
                    case 10:
                        operatingSystem = "10";
                        break;
                    default:
                        break;
                }
            }
            //Make sure we actually got something in our OS check
            if (operatingSystem != "")
            {
                //Got something.  Let's prepend "Windows" and get more info.
                operatingSystem = "Windows " + operatingSystem;
                //See if there's a service pack installed.
                if (os.ServicePack != "")
                {
                    //Append it to the OS name.  i.e. "Windows XP Service Pack 3"
                    operatingSystem += " " + os.ServicePack;
                }
            }
            //Return the information we've gathered.
            return operatingSystem;
        }

        public void InstallAdapter()
        {
            // Example: "Windows 8.1" contains "8" and gets the Win7 installer, while "Windows 10"
            // and "Windows 11" get the Win10 one.
            if (Global.OS_VERSION.Contains(WIN_7) ||Global.OS_VERSION.Contains(WIN_8))
            {
                RunCommand(TapPath + "\\" + "tap_windows_Win7.exe");
            }
            else
            {
                RunCommand(TapPath + "\\" + "tap_windows_Win10.exe");
            }
        }
        /// <summary>
        /// Starts the process and returns at once; the output is not redirected, so the result is
        /// always an empty string.
        /// </summary>
        public string RunCommand(string filename, string arguments = "")
        {
            // No output is redirected, so the process writes nowhere this code reads.
            Process proc = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = filename,
                    Arguments = arguments,
                    RedirectStandardError = false,
                    RedirectStandardOutput = false,
                },
            };

            proc.Start();
            proc.Dispose();
            return "";
        }

        /// <summary>
        /// Returns true only when some network interface's description is exactly "TAP-Windows
        /// Adapter V9". An exception while listing interfaces counts as not installed.
        /// </summary>
        private bool CheckAdapter()
        {
            bool isAdapterInstalled = false;
            try
            {
                foreach (NetworkInterface n
                           in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.Description == "TAP-Windows Adapter V9")
                    {
                        isAdapterInstalled = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return isAdapterInstalled;
        }
        private void InstallTapAdapter()
        {
            if (!CheckAdapter())
            {
                // The installer is started without waiting for it to finish, and initApp runs
                // whether the user chose OK or Cancel.
                var result = MessageBox.Show("Please install TAP-Windows Provider for using OpenVPN", Global.APP_NAME, MessageBoxButton.OKCancel);
                if(result == MessageBoxResult.OK)
                    InstallAdapter();
                initApp();
            }
        }
    }
}

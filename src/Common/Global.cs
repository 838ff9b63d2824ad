/*
 * Holds process-wide state as public static fields that any code can read and assign directly. The
 * fields cover protocol identifiers, app and OS details, service endpoints, per-protocol server
 * lists and chosen servers, and shared instances of the main view, engine managers and VPN
 * adapter. A value such as selectedProtocol or IsConnected reflects whatever the last writer
 * stored.
 */
namespace Ikev2VPN.Common
{
    using Ikev2VPN.Models;
    using Ikev2VPN.V2ray;
    using Ikev2VPN.Views;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Windows.Threading;

    public class Global
    {
        public static string FILE_PATH;
        public static string FILE_FULL_PATH;
        public static DispatcherTimer globalTimer;
        public static MainView mainView;
        public static NoticeModel noticeModel;
        /// <summary>
        /// selectedProtocol holds one of these strings and starts as IKEV2; comparisons against it
        /// must use these exact uppercase values.
        /// </summary>
        public const string PROTOCOL_IKEV2 = "IKEV2";
        public const string PROTOCOL_OPENVPN = "OPENVPN";
        public const string PROTOCOL_V2RAY = "V2RAY";
        public const string PROTOCOL_L2TP = "L2TP";
        public const string PROTOCOL_SSTP = "SSTP";
        public const string PROTOCOL_PPTP = "PPTP";

        public static string APP_NAME = "TitanVPN";
        public static string APP_VERSION = "2.5.0";
        public static string BUILD_NUMBER = "037";
        public static string dnsProtectPolicy = "user";
        public static string OS_VERSION = "";
        public static string deviceId = "";
        /// <summary>
        /// singBox and v2Ray are created when the class is first used and shared by every caller
        /// for the life of the process.
        /// </summary>
        public static SingBoxManager singBox = new SingBoxManager();
        public static bool IsWindows11 = false;
        public static bool isNewNotice = false;
        public static string selectedProtocol = PROTOCOL_IKEV2;
        public static string sharedKey = "<SHARED_KEY>";
        public static string v2rayActID = "";
        public static bool IsConnected = false;
        public static int serverIndex = 0;
        public static bool isLowVersion = false;

        public static string BASE_URL = "https://service.example";
        public static string USED_BASE_URL = "https://backup.example";
        public static bool IS_TEST = false;

        public static V2RayProcess v2Ray = new V2RayProcess();

        /// <summary>
        /// Per-protocol server lists plus EmServerList and TotalServerList; all start empty.
        /// </summary>
        public static List<ServerModel> IKEv2List = new List<ServerModel>();
        public static List<ServerModel> SSTPList = new List<ServerModel>();
        public static List<ServerModel> L2TPList = new List<ServerModel>();
        public static List<ServerModel> PPTPList = new List<ServerModel>();
        public static List<ServerModel> OpenVPNList = new List<ServerModel>();
        public static List<ServerModel> V2rayList = new List<ServerModel>();
        public static List<ServerModel> EmServerList = new List<ServerModel>();
        public static List<ServerModel> TotalServerList = new List<ServerModel>();

        /// <summary>
        /// Chosen server for each protocol, null until one is assigned; isAutoServer starts as
        /// true.
        /// </summary>
        public static ServerModel OPT_SERVER_IKEV2 = null;
        public static ServerModel OPT_SERVER_OPENVPN = null;
        public static ServerModel OPT_SERVER_V2RAY = null;
        public static ServerModel OPT_SERVER_L2TP = null;
        public static ServerModel OPT_SERVER_SSTP = null;
        public static ServerModel OPT_SERVER_PPTP = null;

        /// <summary>
        /// Starts as an adapter built from six empty strings, so code reading it before
        /// reassignment sees empty values.
        /// </summary>
        public static VPN vpnAdapter = new VPN("", "", "", "", "", "");
        public static bool isAutoServer = true;
    }
}

using System.Collections.Generic;
using Ikev2VPN.Models;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// The connection adapter held in Global.vpnAdapter.
    /// </summary>
    public class VPN
    {
        public VPN(string protocol, string serverName, string host, string userName, string password, string config)
        {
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
    }
}

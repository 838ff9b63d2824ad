/*
 * Body of GetCheckServer: a result code, one matched server described by the vpn_smart_match
 * fields, and a VPN username and password. The match fields parallel ServerModel's Id, Hostdomain,
 * Hostip, Name, Config, V2Config, V2Port and Protocol, plus a v2dns string that ServerModel lacks.
 * Integers absent from the body stay 0 and strings stay null.
 */
using Ikev2VPN.Models;

namespace Ikev2VPN.Rest.response
{
    public class GetCheckServerResponse
    {
        private int result;
        private int vpn_smart_match_id;
        private string vpn_smart_match_hostname;
        private string vpn_smart_match_ip;
        private string vpn_smart_match_name;
        private string vpn_smart_match_config;
        private string vpn_smart_match_v2config;
        /// <summary>
        /// The port is an integer like ServerModel.V2Port, so a missing value reads as 0, not null.
        /// </summary>
        private int vpn_smart_match_v2port;
        private string vpn_smart_match_v2dns;
        private string vpn_username;
        private string vpn_password;

        public int Result
        {
            get { return result; }
            set { result = value; }
        }
        public int Vpn_smart_match_id
        {
            get { return vpn_smart_match_id; }
            set { vpn_smart_match_id = value; }
        }
        public string Vpn_smart_match_hostname
        {
            get { return vpn_smart_match_hostname; }
            set { vpn_smart_match_hostname = value; }
        }
        public string Vpn_smart_match_ip
        {
            get { return vpn_smart_match_ip; }
            set { vpn_smart_match_ip = value; }
        }        
        public string Vpn_smart_match_name
        {
            get { return vpn_smart_match_name; }
            set { vpn_smart_match_name = value; }
        }        
        public string Vpn_smart_match_config
        {
            get { return vpn_smart_match_config; }
            set { vpn_smart_match_config = value; }
        }     
        public string Vpn_smart_match_v2config
        {
            get { return vpn_smart_match_v2config; }
            set { vpn_smart_match_v2config = value; }
        } 
        public int Vpn_smart_match_v2port
        {
            get { return vpn_smart_match_v2port; }
            set { vpn_smart_match_v2port = value; }
        }
        public string Vpn_smart_match_v2dns
        {
            get { return vpn_smart_match_v2dns; }
            set { vpn_smart_match_v2dns = value; }
        }
        /// <summary>
        /// Declared apart from the other fields but backs Vpn_smart_match_protocol in the same way.
        /// </summary>
        private string vpn_smart_match_protocol;
        public string Vpn_smart_match_protocol
        {
            get { return vpn_smart_match_protocol; }
            set { vpn_smart_match_protocol = value; }
        } 
        /// <summary>
        /// Vpn_username and Vpn_password arrive alongside the match, in the same shape as
        /// StartVpnResponse's pair.
        /// </summary>
        public string Vpn_username
        {
            get { return vpn_username; }
            set { vpn_username = value; }
        }
        public string Vpn_password
        {
            get { return vpn_password; }
            set { vpn_password = value; }
        }       
    }
}

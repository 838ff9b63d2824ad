/*
 * Body of StartVpn: a result code plus a VPN hostname, username and password. Unlike
 * GetCheckServerResponse, it names only a host, with no IP, port, config or protocol, and absent
 * strings stay null.
 */
namespace Ikev2VPN.Rest.response
{
    public class StartVpnResponse
    {
        private int result;
        private string vpn_hostname;
        private string vpn_username;
        private string vpn_password;
       
        public int Result
        {
            get { return result; }
            set { result = value; }
        }
        public string Vpn_hostname
        {
            get { return vpn_hostname; }
            set { vpn_hostname = value; }
        }      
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

/*
 * Body shared by LogOut, DisconnectVPN and DisconnectV2ray: one result code.
 */
namespace Ikev2VPN.Rest.response
{
    public class LogoutResponse
    {
        public int result;
        public int Result {
            get { return result; }
            set { result = value; }
        }
    }
}

/*
 * Body of ChangePassword, holding only an integer result code.
 */
namespace Ikev2VPN.Rest.response
{
    public class ChangePasswordResponse
    {
        private int result;
        public int Result {
            get { return result; }
            set { result = value; }
        }
    }
}

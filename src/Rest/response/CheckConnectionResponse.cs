/*
 * Body of CheckV2rayLog, holding only an integer result code.
 */
namespace Ikev2VPN.Rest.response
{
    public class CheckConnectionResponse
    {
        public int result;
        public int Result
        {
            get { return result; }
            set { result = value; }
        }

    }
}

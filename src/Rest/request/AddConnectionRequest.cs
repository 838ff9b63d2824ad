/*
 * Form fields for AddV2rayLog: csrf token, server IP and request id.
 */
namespace Ikev2VPN.Rest.request
{
    public class AddConnectionRequest
    {
        public string csrfmiddlewaretoken;


        public string server_ip;
        public string request_id;
    }
}

/*
 * Form for GetUserInfo; it carries only the csrf token.
 */
namespace Ikev2VPN.Rest.request
{
    public class GetUserInfoRequest
    {
        public string csrfmiddlewaretoken;
    }
}

/*
 * Form for StartVpn; it carries only the csrf token.
 */
using System;

namespace Ikev2VPN.Rest.request
{
    public class StartVpnRequest
    {
        public String csrfmiddlewaretoken;
    }
}

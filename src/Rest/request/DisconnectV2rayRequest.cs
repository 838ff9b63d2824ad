/*
 * Form fields for DisconnectV2ray: csrf token and the acctuniqueid to end.
 */
using System;

namespace Ikev2VPN.Rest.request
{
    public class DisconnectV2rayRequest
    {
        public String csrfmiddlewaretoken;
        public String acctuniqueid;
    }
}

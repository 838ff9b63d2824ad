/*
 * Form fields for CheckV2rayLog: csrf token and the acctuniqueid checked.
 */
using System;

namespace Ikev2VPN.Rest.request
{
    public class CheckConnectionRequest
    {
        public String csrfmiddlewaretoken;
        public String acctuniqueid;
    }
}

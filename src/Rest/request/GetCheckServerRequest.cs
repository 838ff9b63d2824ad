/*
 * Form fields for GetCheckServer. Every field but the csrf token defaults to empty, so any left
 * unset are sent as empty strings.
 */
using System;

namespace Ikev2VPN.Rest.request
{
    public class GetCheckServerRequest
    {
        public String csrfmiddlewaretoken;
        public String server_name = "";
        public String name = "";
        public String server_protocol = "";
        public String failed_server_name = "";
        public String optimize_server = "";
    }
}

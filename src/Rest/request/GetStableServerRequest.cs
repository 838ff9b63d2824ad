/*
 * Form fields for GetStableServer and GetReportFailedServer. Platform defaults to Windows and the
 * other fields to empty strings, which is what the server receives for any left unset.
 */
using System;

namespace Ikev2VPN.Rest.request
{
    public class GetStableServerRequest
    {        
        public String csrfmiddlewaretoken;
        public String telecom = "";
        public String server_name = "";
        public String server_ip = "";
        public String platform = "Windows";
        public String app_version = "";
        public String device = "";
        public String protocol = "";
        public String username = "";
    }
}

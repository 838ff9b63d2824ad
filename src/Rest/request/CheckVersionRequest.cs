/*
 * Form fields for CheckVersion: csrf token and the client's version_code.
 */
using System;

namespace Ikev2VPN.Rest.request
{
    public class CheckVersionRequest
    {
        public String csrfmiddlewaretoken;
        public String version_code;
    }
}

/*
 * Form fields for CheckLogin: csrf token, app version, device type and uuid, and titanappid.
 */
using System;

namespace Ikev2VPN.Rest.request
{
    public class CheckLoginRequest
    {
        public String csrfmiddlewaretoken;
        public String app_version;
        public String device_type;
        public String device_uuid;
        public String titanappid;
    }
}

/*
 * Form fields for Login: email and password, app and device details, titanappid and load_balancer.
 * Any field left null goes out as an empty string.
 */
using System;

namespace Ikev2VPN.Rest.request
{
    public class LoginRequest
    {
        public String csrfmiddlewaretoken;
        public String login_email;
        public String login_password;
        public String app_version;
        public String device_type;
        public String device_os;
        public String device_uuid;
        public String titanappid;
        public String load_balancer;
    }
}

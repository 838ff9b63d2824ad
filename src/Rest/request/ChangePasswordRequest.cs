/*
 * Form fields for ChangePassword: csrf token, previous and new password.
 */
using System;

namespace Ikev2VPN.Rest.request
{
    public class ChangePasswordRequest
    {
        public String csrfmiddlewaretoken;
        public String user_privious_password;
        public String user_new_password;
    }
}

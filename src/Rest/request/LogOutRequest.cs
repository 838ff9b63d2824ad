/*
 * Form for LogOut and DisconnectVPN; it carries only the csrf token.
 */
using System;

namespace Ikev2VPN.Rest.request
{
    public class LogOutRequest 
    {
        public String csrfmiddlewaretoken;
    }
}

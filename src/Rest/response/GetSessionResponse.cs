/*
 * Body of GetSession: the csrftoken and sessionid that GetSession saves to settings, overriding
 * cookie values from the same response.
 */
using System;

namespace Ikev2VPN.Rest.response
{
    public class GetSessionResponse
    {
        private String csrftoken;
        private String sessionid;
        public String Csrftoken {
            get { return csrftoken; }
            set { csrftoken = value; }
        }       
        public String Sessionid {
            get { return sessionid; }
            set { sessionid = value; }
        }
    }
}

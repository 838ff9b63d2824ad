/*
 * Body of CheckVersion: a result code and the server's version_code, kept as a string rather than
 * a number; absent values stay 0 and null.
 */
using System;

namespace Ikev2VPN.Rest.response
{
    public class CheckVersionResponse
    {
        private int result;
        private String version_code;
        public int Result {
            get { return result; }
            set { result = value; }
        }
        public String Version_Code {
            get { return version_code; }
            set { version_code = value; }
        }
    }
}

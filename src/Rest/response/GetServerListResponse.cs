/*
 * Body shared by the server list, stable server, failed-server report and diagnostic upload calls:
 * a result code and a list of ServerModel entries.
 */
using Ikev2VPN.Models;
using System.Collections.Generic;

namespace Ikev2VPN.Rest.response
{
    public class GetServerListResponse
    {
        private int result;
        private List<ServerModel> data;
        public int Result {
            get { return result; }
            set { result = value; }
        }
        public List<ServerModel> Data {
            get { return data; }
            set { data = value; }
        }
    }
}

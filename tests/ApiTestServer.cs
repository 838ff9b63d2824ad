using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Ikev2VPN.Common;
using Ikev2VPN.Rest;
using RestSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ikev2VPN.Tests
{
    /// <summary>
    /// Starts the API stand-in on a free local port with a fresh store, and points RestService at
    /// it. On Windows the program does that through the registry value API_URL, which its first
    /// construction reads; the registry can't be written here, so this sets what that
    /// construction sets: Global.USED_BASE_URL and RestService's client.
    /// </summary>
    public sealed class ApiTestServer : IDisposable
    {
        private readonly ApiServer.ApiServer _server;

        public ApiTestServer()
        {
            _server = new ApiServer.ApiServer(FreePort(), Path.Combine(AppContext.BaseDirectory, "data.json"));
            _server.Start();
            PointAt(_server.BaseUrl);
            Properties.Settings.Default.sessionid = "";
            Properties.Settings.Default.csrftoken = "";
        }

        public string BaseUrl => _server.BaseUrl;

        public static void PointAt(string baseUrl)
        {
            var unused = RestService.Instance;
            Global.USED_BASE_URL = baseUrl;
            typeof(RestService).GetField("client", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new RestClient(baseUrl));
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() { _server.Dispose(); }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ikev2VPN.Common;
using Ikev2VPN.Models;
using Ikev2VPN.Rest;
using Ikev2VPN.Rest.request;
using Ikev2VPN.V2ray;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ikev2VPN.Tests
{
    /// <summary>
    /// V2Ray through VPN and SingBoxManager, with the API stand-in and an engine stand-in
    /// (EngineStandIn.py, copied beside the program as sing-box.exe), and the office names rules.
    /// </summary>
    public class V2RayJobsTests : IDisposable
    {
        private readonly ApiTestServer _api = new ApiTestServer();
        private readonly string _config = Path.Combine(Path.GetTempPath(), "lan-test-" + Guid.NewGuid().ToString("N"));

        public V2RayJobsTests()
        {
            // Config is redirected to a per-test directory, as in the repair tests.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            // The stand-in is a script; the copy beside the program must be executable.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(SingBoxManager.EnginePath(), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public void Dispose()
        {
            Global.vpnAdapter.Disconnect();
            // Global.singBox is shared, so the engine is stopped even if the connect failed
            // partway.
            Global.singBox.Stop();
            _api.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            try { Directory.Delete(_config, true); } catch { }
        }

        [Fact]
        public void Engine_configuration_from_the_server_config()
        {
            var lan = new Dictionary<string, string> { ["nas"] = "192.168.0.10" };
            // The DNS list is comma-separated with spaces. 10808 is the local listen port, and the
            // map holds the office names.
            JObject config = SingBoxManager.BuildConfig("{\"type\":\"vless\",\"server\":\"jp1.vpn-service.example\",\"uuid\":\"u\"}", 443, "8.8.8.8, 1.1.1.1", 10808, lan);

            Assert.Equal(10808, (int)config["inbounds"][0]["listen_port"]);
            Assert.Equal("127.0.0.1", (string)config["inbounds"][0]["listen"]);
            JObject proxy = (JObject)config["outbounds"][0];
            Assert.Equal("proxy", (string)proxy["tag"]);
            Assert.Equal(443, (int)proxy["server_port"]);
            Assert.Contains(config["dns"]["servers"], s => (string)s["server"] == "8.8.8.8" && (string)s["detour"] == "proxy");
            Assert.Contains(config["dns"]["servers"], s => (string)s["predefined"]?["nas"] == "192.168.0.10");
            Assert.Contains(config["route"]["rules"], r => r["domain"] != null && r["domain"].Any(d => (string)d == "nas") && (string)r["outbound"] == "direct");
            // The proxy's own server is resolved by a DNS server that does not go through the
            // proxy; the names sent direct resolve through the office hosts.
            JToken Resolver(JObject c, JToken o) => c["dns"]["servers"].Single(s => (string)s["tag"] == (string)(o["domain_resolver"] ?? c["route"]["default_domain_resolver"]));
            // If the proxy's server were resolved through the proxy, the proxy would need itself
            // up to find its server.
            Assert.Null(Resolver(config, proxy)["detour"]);
            Assert.Equal("192.168.0.10", (string)Resolver(config, config["outbounds"].Single(o => (string)o["tag"] == "direct"))["predefined"]?["nas"]);
            // Without office names there is no name rule at all.
            JObject plain = SingBoxManager.BuildConfig("{\"type\":\"vmess\",\"server\":\"h\"}", 0, "", 1, null);
            Assert.Single(plain["route"]["rules"]);
            Assert.Null(Resolver(plain, plain["outbounds"][0])["detour"]);
        }

        [Fact]
        public async Task V2Ray_connect_logs_the_connection_and_disconnect_ends_it()
        {
            RestService.Instance.GetSession();
            RestService.Instance.Login(new LoginRequest { login_email = "demo@example.com", login_password = "Demo1234!" });
            VPN vpn = VPN.Prepare(Global.PROTOCOL_V2RAY, new ServerModel { Id = 2, Name = "Tokyo 01" });
            Assert.Equal(443, vpn.V2Port);
            Assert.Equal("1.1.1.1", vpn.V2Dns);
            Global.vpnAdapter = vpn;

            Assert.True(await vpn.ConnectAsync(CancellationToken.None), vpn.Failure);
            Assert.True(Global.IsConnected);
            Assert.True(Global.singBox.IsRunning);
            // The id is set on connect and reset to "" on disconnect.
            string id = Global.v2rayActID;
            // The API knows the connection only when it was logged with the server's address.
            Assert.False(string.IsNullOrEmpty(id));
            Assert.Equal(200, RestService.Instance.CheckV2rayLog(new CheckConnectionRequest { acctuniqueid = id }).Result);
            Assert.Contains(SingBoxManager.RecentLog, l => l.Contains("tcp server started at 127.0.0.1:" + Global.singBox.LocalPort));
            Assert.Contains(SingBoxManager.RecentLog, l => l.Contains("jp1.vpn-service.example:443"));

            vpn.Disconnect();
            Assert.False(Global.singBox.IsRunning);
            Assert.False(Global.IsConnected);
            Assert.Equal("", Global.v2rayActID);
            // After the disconnect, the API no longer knows the logged connection.
            Assert.Equal(404, RestService.Instance.CheckV2rayLog(new CheckConnectionRequest { acctuniqueid = id }).Result);

            // A connection the API refuses to log fails the connect and stops the engine.
            vpn.ServerIp = "203.0.113.99";
            Assert.False(await vpn.ConnectAsync(CancellationToken.None));
            Assert.Contains("404", vpn.Failure);
            Assert.False(Global.singBox.IsRunning);
            Assert.False(Global.IsConnected);
        }

        [Fact]
        public async Task Engine_ending_by_itself_is_a_drop()
        {
            RestService.Instance.GetSession();
            RestService.Instance.Login(new LoginRequest { login_email = "demo@example.com", login_password = "Demo1234!" });
            VPN vpn = VPN.Prepare(Global.PROTOCOL_V2RAY, new ServerModel { Id = 2, Name = "Tokyo 01" });
            Global.vpnAdapter = vpn;
            bool dropped = false;
            vpn.Dropped += () => dropped = true;
            Assert.True(await vpn.ConnectAsync(CancellationToken.None), vpn.Failure);

            // The engine is stopped behind the VPN's back. CheckState is called directly so the
            // drop is seen at once.
            Global.singBox.Stop();
            vpn.CheckState();
            Assert.True(dropped);
            Assert.False(Global.IsConnected);
        }

        [Fact]
        public void Office_address_and_name_rules()
        {
            Assert.True(LanHosts.IsPrivateV4("10.1.2.3"));
            Assert.True(LanHosts.IsPrivateV4("172.16.0.1"));
            Assert.True(LanHosts.IsPrivateV4("172.31.255.255"));
            Assert.True(LanHosts.IsPrivateV4("192.168.0.10"));
            Assert.False(LanHosts.IsPrivateV4("172.32.0.1"));
            Assert.False(LanHosts.IsPrivateV4("8.8.8.8"));
            Assert.False(LanHosts.IsPrivateV4("192.168.1"));
            Assert.False(LanHosts.IsPrivateV4("fd00::1"));

            Assert.True(LanHosts.IsGoodName("nas"));
            Assert.True(LanHosts.IsGoodName("nas-01.office.local"));
            Assert.False(LanHosts.IsGoodName("-nas"));
            Assert.False(LanHosts.IsGoodName("my nas"));
            // An address is not taken as a name.
            Assert.False(LanHosts.IsGoodName("192.168.0.10"));

            Assert.Equal("nas", LanHosts.ServerOf(@"\\nas\photos"));
            Assert.Null(LanHosts.ServerOf(@"C:\photos"));
        }

        [Fact]
        public void Manual_office_names_are_kept()
        {
            LanHosts.SaveManual(new Dictionary<string, string> { ["nas"] = "192.168.0.10", ["printer"] = "10.0.0.7" });
            var manual = LanHosts.ManualEntries();
            // The stored name "nas" is found with "NAS", so lookups ignore case.
            Assert.Equal("192.168.0.10", manual["NAS"]);
            Assert.Equal("10.0.0.7", manual["printer"]);
            // The config directory is fresh per test, so only these two names are listed.
            Assert.Equal(2, LanHosts.Entries().Count);
        }
    }
}

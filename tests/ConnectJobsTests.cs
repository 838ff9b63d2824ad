using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DotRas;
using Ikev2VPN.Common;
using Ikev2VPN.Models;
using Ikev2VPN.Rest;
using Ikev2VPN.Rest.request;
using Xunit;

namespace Ikev2VPN.Tests
{
    /// <summary>
    /// Connecting and disconnecting through Global.vpnAdapter's class, with the dialer stand-in
    /// and the API stand-in.
    /// </summary>
    public class ConnectJobsTests : IDisposable
    {
        private readonly ApiTestServer _api = new ApiTestServer();

        /// <summary>
        /// The device id must be set before the login, because the dial user name asserted below
        /// ends with "::" and this id.
        /// </summary>
        public ConnectJobsTests()
        {
            Global.deviceId = "windows_test_device";
            RestService.Instance.GetSession();
            RestService.Instance.Login(new LoginRequest { login_email = "demo@example.com", login_password = "Demo1234!" });
        }

        public void Dispose()
        {
            Global.vpnAdapter.Disconnect();
            _api.Dispose();
        }

        /// <summary>
        /// Reopens the user phone book on every call, so the checks see the entry as it was
        /// written. The entry is looked up by Global.APP_NAME.
        /// </summary>
        private static RasEntry OurEntry()
        {
            var book = new RasPhoneBook();
            book.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User));
            return book.Entries[Global.APP_NAME];
        }

        [Theory]
        [InlineData(Global.PROTOCOL_IKEV2, RasVpnStrategy.IkeV2Only, "(IKEv2)")]
        [InlineData(Global.PROTOCOL_L2TP, RasVpnStrategy.L2tpOnly, "(L2TP)")]
        public async Task Ras_connect_then_disconnect(string protocol, RasVpnStrategy strategy, string device)
        {
            var vpn = new VPN(protocol, "Seoul 01", "kr1.vpn-service.example", "demo-vpn", "demo-vpn-secret", "");
            Global.vpnAdapter = vpn;

            // The L2TP dial only goes through with the pre-shared key stored on the entry.
            Assert.True(await vpn.ConnectAsync(CancellationToken.None), vpn.Failure);
            Assert.True(Global.IsConnected);
            RasEntry entry = OurEntry();
            Assert.Equal(strategy, entry.VpnStrategy);
            Assert.Contains(device, entry.Device.Name);
            // The user name is the account name, then "::", then Global.deviceId from the
            // constructor.
            Assert.Equal("demo-vpn::windows_test_device", VPN.RasClient.vpnConnector.Credentials.UserName);
            Assert.Contains(RasConnection.GetActiveConnections(), c => c.EntryName == Global.APP_NAME);

            vpn.Disconnect();
            Assert.False(Global.IsConnected);
            Assert.DoesNotContain(RasConnection.GetActiveConnections(), c => c.EntryName == Global.APP_NAME);
        }

        [Fact]
        public async Task Cancelled_connect_leaves_nothing_dialed()
        {
            var vpn = new VPN(Global.PROTOCOL_SSTP, "Seoul 01", "kr1.vpn-service.example", "demo-vpn", "x", "");
            // The token is already cancelled, so the connect must return false before anything is
            // dialed.
            Assert.False(await vpn.ConnectAsync(new CancellationToken(true)));
            Assert.False(Global.IsConnected);
            // Gives a dial started in the background time to appear. Assert.Empty needs no other
            // connection at all to be active on the machine.
            await Task.Delay(200);
            Assert.Empty(RasConnection.GetActiveConnections());
        }

        [Fact]
        public async Task Other_dialed_connections_are_not_ours_and_a_disconnect_ends_a_dial()
        {
            var vpn = new VPN(Global.PROTOCOL_IKEV2, "Seoul 01", "kr1.vpn-service.example", "demo-vpn", "demo-vpn-secret", "");
            Global.vpnAdapter = vpn;
            Assert.True(await vpn.ConnectAsync(CancellationToken.None), vpn.Failure);

            // A broadband line of the PC's own comes up and drops while our tunnel is up.
            string path = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.User);
            var book = new RasPhoneBook();
            book.Open(path);
            // A second entry in the same phone book, under a name other than Global.APP_NAME.
            book.Entries.Add(RasEntry.CreateVpnEntry("Broadband", "isp.example", RasVpnStrategy.SstpOnly, RasDevice.GetDeviceByName("(SSTP)", RasDeviceType.Vpn), true));
            // DialAsync is not awaited. The spin below waits up to 5 seconds for the line to come
            // up.
            new RasDialer { EntryName = "Broadband", PhoneBookPath = path, Credentials = new NetworkCredential("isp-user", "isp-secret") }.DialAsync();
            Assert.True(SpinWait.SpinUntil(() => RasConnection.GetActiveConnections().Any(c => c.EntryName == "Broadband"), 5000));
            RasConnection.GetActiveConnections().Single(c => c.EntryName == "Broadband").HangUp();
            // Removing the entry leaves the phone book with only our entry, as the test found it.
            book.Entries.Remove("Broadband");
            // A connection under another entry name going down must not count as our tunnel
            // dropping.
            Assert.True(Global.IsConnected);
            Assert.Contains(RasConnection.GetActiveConnections(), c => c.EntryName == Global.APP_NAME);
            vpn.Disconnect();

            // The user disconnects while the dialer authenticates; the dial that then comes up
            // is hung up.
            var dialEnded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<StateChangedEventArgs> onState = (s, e) =>
            {
                // The disconnect is called from inside the dialer's own state event, while the
                // dial is still in progress.
                if (e.State == RasConnectionState.Authenticate) vpn.Disconnect();
                if (e.State == RasConnectionState.Connected) dialEnded.TrySetResult(true);
            };
            // vpnConnector is static and shared by every dial. The handler is removed in finally
            // so it cannot fire during later connects.
            VPN.RasClient.vpnConnector.StateChanged += onState;
            try
            {
                Assert.False(await vpn.ConnectAsync(CancellationToken.None));
                // WaitAsync throws after 5 seconds if the dial never reaches Connected.
                await dialEnded.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
            finally { VPN.RasClient.vpnConnector.StateChanged -= onState; }
            Assert.False(Global.IsConnected);
            Assert.DoesNotContain(RasConnection.GetActiveConnections(), c => c.EntryName == Global.APP_NAME);
        }

        [Fact]
        public void Entry_guard_removes_a_mismatched_entry_and_keeps_a_matching_one()
        {
            var book = new RasPhoneBook();
            // A separate phone book file, so the checks never touch the user's phone book.
            book.Open("guard-test/rasphone.pbk");
            var ikev2 = RasDevice.GetDeviceByName("(IKEv2)", RasDeviceType.Vpn);
            book.Entries.Add(RasEntry.CreateVpnEntry("kept", "host", RasVpnStrategy.IkeV2Only, ikev2, true));
            book.Entries.Add(RasEntry.CreateVpnEntry("stale", "host", RasVpnStrategy.SstpOnly, RasDevice.GetDeviceByName("(SSTP)", RasDeviceType.Vpn), true));
            book.Entries.Add(RasEntry.CreateVpnEntry("wrong-device", "host", RasVpnStrategy.IkeV2Only, RasDevice.GetDeviceByName("(PPTP)", RasDeviceType.Vpn), true));

            // Check keeps an entry and returns true only when both the strategy and the device
            // match the protocol. Otherwise it removes the entry and returns false.
            Assert.True(RasEntryGuard.Check(book, book.Entries["kept"], "IKEV2"));
            Assert.True(book.Entries.Contains("kept"));
            Assert.False(RasEntryGuard.Check(book, book.Entries["stale"], "IKEV2"));
            Assert.False(book.Entries.Contains("stale"));
            // The strategy is right here but the device is a PPTP one, and that alone is enough to
            // remove the entry.
            Assert.False(RasEntryGuard.Check(book, book.Entries["wrong-device"], "IKEV2"));
            Assert.False(book.Entries.Contains("wrong-device"));
        }

        [Fact]
        public void Prepare_takes_the_host_and_account_from_check_server()
        {
            var seoul = new ServerModel { Id = 1, Name = "Seoul 01" };
            VPN vpn = VPN.Prepare(Global.PROTOCOL_IKEV2, seoul);
            Assert.Equal("kr1.vpn-service.example", vpn.Host);
            Assert.Equal("demo-vpn", vpn.UserName);
            Assert.Equal("demo-vpn-secret", vpn.Password);
            Assert.Equal("192.0.2.11", vpn.ServerIp);

            // The auto entry lets the API choose; a server under maintenance gets a usable one,
            // and OpenVPN gets the server's .ovpn file.
            Assert.Equal("Seoul 01", VPN.Prepare(Global.PROTOCOL_IKEV2, new ServerModel { Id = 0 }).ServerName);
            VPN ovpn = VPN.Prepare(Global.PROTOCOL_OPENVPN, new ServerModel { Id = 3, Name = "Hong Kong 01" });
            Assert.Equal("Seoul 01", ovpn.ServerName);
            Assert.Contains("remote kr1.vpn-service.example 1194", File.ReadAllText(ovpn.Config));
        }

        [Fact]
        public void OpenVpn_configuration_drops_overrides_outside_inline_blocks()
        {
            // auth-user-pass, log-append and --daemon are dropped. The same kind of line inside
            // <ca> ... </ca> is kept. Blank lines are removed by the split below, so they are not
            // checked.
            string prepared = OpenVpnRouteSession.PrepareConfiguration(
                "client\r\nauth-user-pass creds.txt\r\nlog-append x.log\r\n--daemon\r\n<ca>\r\nservice keep-this\r\n</ca>\r\nremote h 1194\r\n");
            string[] lines = prepared.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "client", "<ca>", "service keep-this", "</ca>", "remote h 1194" }, lines);
        }

        [Fact]
        public void OpenVpn_tap_identity_is_read_from_the_engine_lines()
        {
            // The GUID comes back lower-case, without braces or the .tap suffix. A line without a
            // device path gives null.
            Assert.Equal("1f2e3d4c-5b6a-4978-8695-a4b3c2d1e0f9",
                OpenVpnRouteSession.ParseTapIdentity("TAP-WIN32 device [Local Area Connection] opened: \\\\.\\Global\\{1F2E3D4C-5B6A-4978-8695-A4B3C2D1E0F9}.tap"));
            Assert.Null(OpenVpnRouteSession.ParseTapIdentity("Initialization Sequence Completed"));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ikev2VPN.AiChat;
using Ikev2VPN.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ikev2VPN.Tests
{
    /// <summary>
    /// AiChatHttpClient against local origins, and the rules of the chat host that run here.
    /// </summary>
    public class AiChatTests
    {
        /// <summary>
        /// A static constructor, so the registration runs once, before any test in this class
        /// builds a chat type.
        /// </summary>
        static AiChatTests()
        {
            WpfTypes.Register();
        }

        /// <summary>
        /// A host that gives the test's own origins; the origins in the program are placeholders.
        /// </summary>
        sealed class TestHost : IAiChatHost
        {
            /// <summary>
            /// Empty until a test sets it; Client fills it with the URLs of the test's own origins.
            /// </summary>
            public string[] Origins = new string[0];
            public string LangCode => "en";
            /// <summary>
            /// Always English, so that any text the client builds can be compared with English.
            /// </summary>
            public string L(string zh, string ko, string en) => en;
            public string BrandWindowPrefix => "";
            public string AccentColorHex => "#000000";
            public string UserAgent => "test";
            public string[] ApiBaseOrigins => Origins;
            public string AccountId => "demo@example.com";
            public string SettingsKeyPath => "";
            public string DeviceId => "";
            public string ApiAppVersion => "";
            public string InitialDiagCode => "";
            public string ModeTitle(int mode) => "";
            public string ModeSubtitle(int mode) => "";
            public string PasswordLabel => "";
            public string CrossBorderConsentLabel => "";
            public string NoAiFallbackNotice => "";
            public string BasicRepairButtonText => "";
            public string LiveSupportButtonText => "";
            public bool IsTunnelActive => false;
            public void EnsureWindowOnScreen(Window window) { }
            public void LogInfo(string message) { }
            public Task RunBasicRepairAsync(Window ownerWindow) => Task.CompletedTask;
            public void OpenLiveSupport(Window ownerWindow) { }
            public Task PrepareBeforeDisruptiveToolAsync(int mode, string toolName, int risk) => Task.CompletedTask;
            public Task<AiChatToolResult> ExecuteToolAsync(int mode, string toolName, int risk, JObject args, string sessionCode, string sessionToken, CancellationToken ct) => Task.FromResult(new AiChatToolResult());
            public void CancelScheduledReboot() { }
            public void ClearPendingRebootSession() { }
            public Task<bool> ConfirmDialogAsync(Window ownerWindow, string message) => Task.FromResult(false);
            public void ShowNoticeDialog(Window ownerWindow, string message) { }
        }

        /// <summary>
        /// A local origin that answers every request with one status and body, after a delay.
        /// </summary>
        sealed class Origin : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// Each origin takes a free port, so that several origins can run at once in one test.
            /// </summary>
            public readonly string Url = "http://127.0.0.1:" + ApiTestServer.FreePort();
            public readonly List<string> Requests = new List<string>();
            public readonly List<string> Tokens = new List<string>();

            public Origin(int status, string body, int delayMs = 0)
            {
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                Task.Run(async () =>
                {
                    // GetContextAsync throws once Stop is called, and the catch then ends the
                    // loop.
                    while (_listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        try { ctx = await _listener.GetContextAsync(); } catch { return; }
                        // Requests are recorded before the delay, so Hits also counts a request
                        // whose reply comes too late.
                        lock (Requests) { Requests.Add(ctx.Request.RawUrl); Tokens.Add(ctx.Request.Headers["X-AI-Session-Token"]); }
                        // Each reply runs on its own task, so a delayed reply doesn't hold up the
                        // next request.
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(delayMs);
                            byte[] b = Encoding.UTF8.GetBytes(body);
                            // The client may have given up and closed the connection, so a failed
                            // write is ignored.
                            try { ctx.Response.StatusCode = status; ctx.Response.OutputStream.Write(b, 0, b.Length); ctx.Response.Close(); } catch { }
                        });
                    }
                });
            }

            public int Hits { get { lock (Requests) return Requests.Count; } }

            public void Dispose() { try { _listener.Stop(); } catch { } }
        }

        private static AiChatHttpClient Client(params Origin[] origins)
        {
            // A slash is added after each URL because the client is given origins that end in one.
            var host = new TestHost { Origins = Array.ConvertAll(origins, o => o.Url + "/") };
            return new AiChatHttpClient(host);
        }

        [Fact]
        public async Task Failover_skips_gateway_errors_and_non_json_then_starts_from_the_good_origin()
        {
            using (var gateway = new Origin(502, "bad gateway"))
            using (var html = new Origin(200, "<html>maintenance</html>"))
            using (var good = new Origin(200, "{\"terms\":\"t\"}"))
            using (var timeout = new Origin(504, ""))
            {
                AiChatHttpClient client = Client(gateway, html, good, timeout);
                JObject terms = await client.GetTermsAsync("demo@example.com", CancellationToken.None);
                Assert.Equal("t", (string)terms["terms"]);
                // The 502 and the HTML page are each tried once, the JSON origin answers, and the
                // fourth origin is never reached: 1, 1, 1, 0.
                Assert.Equal(new[] { 1, 1, 1, 0 }, new[] { gateway.Hits, html.Hits, good.Hits, timeout.Hits });

                // The next request begins at the origin that answered last.
                await client.StartSessionAsync(new JObject(), CancellationToken.None);
                Assert.Equal(new[] { 1, 1, 2, 0 }, new[] { gateway.Hits, html.Hits, good.Hits, timeout.Hits });
            }
        }

        [Fact]
        public async Task Json_replies_carry_the_http_status()
        {
            using (var denied = new Origin(403, "{\"message\":\"denied\"}"))
            using (var own = new Origin(200, "{\"http_status\":409}"))
            {
                // The 403 status comes through in the reply's http_status.
                Assert.Equal(403, (int)(await Client(denied).StartSessionAsync(new JObject(), CancellationToken.None))["http_status"]);
                // The body's own http_status of 409 is kept over the 200 of the response.
                Assert.Equal(409, (int)(await Client(own).StartSessionAsync(new JObject(), CancellationToken.None))["http_status"]);
            }
        }

        [Fact]
        public async Task Say_and_step_do_not_fail_over_after_a_timeout()
        {
            // The slow origin answers after 3000 ms, past the one-second timeout set below.
            using (var slow = new Origin(200, "{}", 3000))
            using (var good = new Origin(200, "{\"step_id\":2}"))
            {
                AiChatHttpClient client = Client(slow, good);
                // The per-attempt limits are 10 s to 170 s; a client that gives up after one
                // second makes the timeout happen in test time, on the same path (a cancellation
                // that is not the caller's).
                typeof(AiChatHttpClient).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(client, new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(1) });

                await Assert.ThrowsAsync<TimeoutException>(() => client.SendSayAsync(new JObject(), CancellationToken.None));
                // The say request timed out on the first origin and was not sent again to the
                // second.
                Assert.Equal(0, good.Hits);

                // A poll that times out goes on to the next origin.
                Assert.Equal(2, (int)(await client.PollAsync("c", "tok", 1, 0, CancellationToken.None))["step_id"]);
                Assert.Equal(1, good.Hits);
            }
        }

        [Fact]
        public async Task Poll_sends_the_session_token_in_the_header()
        {
            using (var origin = new Origin(200, "{}"))
            {
                AiChatHttpClient client = Client(origin);
                await client.PollAsync("code-1", "token-1", 7, 3, CancellationToken.None);
                // The token is sent once, in the header, and the query holds only the step and
                // sequence numbers.
                Assert.Equal(new[] { "token-1" }, origin.Tokens);
                Assert.Contains("step_id=7&after_seq=3", origin.Requests[0]);
                Assert.DoesNotContain("token", origin.Requests[0]);
            }
        }

        [Fact]
        public async Task Chat_session_with_a_tool_run_against_the_stand_in()
        {
            using (var api = new ApiTestServer())
            {
                Properties.Settings.Default.userid = "demo@example.com";
                var host = new TitanAiChatHost();
                var client = new AiChatHttpClient(host);
                // On Windows the AI_URL setting points the host at the stand-in; the registry
                // can't be written here, so the client gets that one origin as the host gives it.
                typeof(AiChatHttpClient).GetField("_origins", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, new[] { api.BaseUrl });
                var none = CancellationToken.None;

                Assert.False(string.IsNullOrEmpty((string)(await client.GetTermsAsync(host.AccountId, none))["terms"]));
                var start = new JObject { ["mode"] = 2, ["vuser"] = host.AccountId, ["password"] = "wrong", ["consent"] = true };
                JObject refused = await client.StartSessionAsync(start, none);
                // A wrong password is refused with 401 and a message.
                Assert.Equal(401, (int)refused["http_status"]);
                Assert.False(string.IsNullOrEmpty((string)refused["message"]));
                start["password"] = "Demo1234!";
                JObject session = await client.StartSessionAsync(start, none);
                string code = (string)session["session_code"], token = (string)session["session_token"];

                await client.SendSayAsync(new JObject { ["session_code"] = code, ["session_token"] = token, ["text"] = "No site opens." }, none);
                JArray events = (JArray)(await client.PollAsync(code, token, 0, 0, none))["events"];
                Assert.Contains(events, e => (string)e["kind"] == "message");
                JObject ask = events.OfType<JObject>().Single(e => (string)e["kind"] == "tool");
                AiChatToolResult result = await host.ExecuteToolAsync(2, (string)ask["tool"], (int)ask["risk"], (JObject)ask["args"], code, token, none);
                Assert.NotEqual(403, result.ExitCode);
                await client.SendStepAsync(new JObject { ["session_code"] = code, ["session_token"] = token, ["step_id"] = ask["step_id"], ["tool"] = result.Tool, ["exit_code"] = result.ExitCode }, none);

                // Polling after the last seen sequence number gives only the events that came
                // after the step was sent.
                JArray reply = (JArray)(await client.PollAsync(code, token, 0, (int)events.Last["seq"], none))["events"];
                Assert.Contains(reply, e => ((string)e["text"]).Contains(result.Tool) && ((string)e["text"]).Contains("exit code " + result.ExitCode));
                await client.StopSessionAsync(code, token, "user_stop");
                // A stopped session answers further polls with 410.
                Assert.Equal(410, (int)(await client.PollAsync(code, token, 0, 0, none))["http_status"]);
            }
        }

        [Fact]
        public void Only_a_disruptive_tool_in_mode_2_with_a_live_tunnel_waits_for_a_disconnect()
        {
            var host = new TitanAiChatHost("B-1");
            // IsConnected is static, so it is put back in finally to keep it from leaking into
            // other tests.
            Global.mainView = null;
            Global.IsConnected = true;
            try
            {
                // Mode 3 doesn't wait, even for a disruptive tool.
                Assert.True(host.PrepareBeforeDisruptiveToolAsync(3, "reset_network_stack", 2).IsCompleted);
                // A tool at risk 0 in mode 2 doesn't wait either.
                Assert.True(host.PrepareBeforeDisruptiveToolAsync(2, "net_status", 0).IsCompleted);
                // A disruptive tool in mode 2 while the tunnel is up returns a task that is still
                // pending.
                Assert.False(host.PrepareBeforeDisruptiveToolAsync(2, "reset_network_stack", 2).IsCompleted);
                Global.IsConnected = false;
                // With the tunnel down, the same kind of tool doesn't wait.
                Assert.True(host.PrepareBeforeDisruptiveToolAsync(2, "reinstall_net_driver", 2).IsCompleted);
            }
            finally { Global.IsConnected = false; }
        }
    }
}

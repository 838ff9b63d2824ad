using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ikev2VPN.Common;
using Ikev2VPN.Rest;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ikev2VPN.Tests
{
    /// <summary>
    /// The on-site report, the AI tools' refusals and the diagnostics upload.
    /// </summary>
    public class RepairJobsTests : IDisposable
    {
        private readonly ApiTestServer _api = new ApiTestServer();
        /// <summary>
        /// A unique directory per test instance, deleted in Dispose.
        /// </summary>
        private readonly string _config = Path.Combine(Path.GetTempPath(), "repair-test-" + Guid.NewGuid().ToString("N"));

        public RepairJobsTests()
        {
            // Set before SaveManual, so the manual names are saved under the temporary directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            LanHosts.SaveManual(new Dictionary<string, string> { ["officenas"] = "192.168.7.20" });
        }

        public void Dispose()
        {
            _api.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            // A failed delete only leaves a temporary directory behind, so errors are ignored.
            try { Directory.Delete(_config, true); } catch { }
        }

        [Fact]
        public void Report_has_the_code_on_top_and_headed_sections()
        {
            string[] lines = NetworkHealer.BuildDiagReport("B-TEST01").Split(Environment.NewLine);
            Assert.Equal("Diag code: B-TEST01", lines[0]);
            string[] headings = lines.Where(l => l.StartsWith("[")).ToArray();
            Assert.Contains("[Connection log]", headings);
            Assert.Contains("[DNS]", headings);
            Assert.Contains("[OpenVPN]", headings);
            // Every line starting with "[" is taken as a heading. So a body line must never begin
            // with "[".
            Assert.All(headings, h => Assert.EndsWith("]", h));
            int lan = Array.IndexOf(lines, "[LAN names]");
            // The line after the heading holds the manual name saved in the constructor.
            Assert.Contains("192.168.7.20", lines[lan + 1]);
        }

        [Fact]
        public async Task Ai_report_tool_cuts_the_lan_names_section()
        {
            // The full report contains the LAN names. The copy handed to the AI tool must not.
            var result = await AiRepairTools.ExecuteAsync(2, "titan_report", 0, null, "", "");
            Assert.Equal(0, result.ExitCode);
            string report = (string)JObject.Parse(result.OutputJson)["report"];
            Assert.Contains("[DNS]", report);
            Assert.DoesNotContain("[LAN names", report);
            Assert.DoesNotContain("officenas", report);
        }

        [Fact]
        public async Task Ai_tools_refuse_what_the_mode_or_the_risk_does_not_allow()
        {
            var notInMode = await AiRepairTools.ExecuteAsync(3, "reset_vpn_entry", 1, null, "", "");
            Assert.Equal(403, notInMode.ExitCode);
            Assert.Equal("tool_not_in_client_whitelist", (string)JObject.Parse(notInMode.OutputJson)["error"]);

            // The risk level stated by the caller is lower than the tool's own, so the call is
            // refused.
            var understated = await AiRepairTools.ExecuteAsync(2, "reboot_pc", 1, null, "", "");
            Assert.Equal(403, understated.ExitCode);
            Assert.Equal("risk_mismatch", (string)JObject.Parse(understated.OutputJson)["error"]);
        }

        [Fact]
        public void Upload_goes_through_the_hosts_in_order_until_one_accepts()
        {
            RestService.Instance.GetSession();
            string first = RestService.BaseUrls[0];
            // Nothing listens on the host in use, so the next of Hosts() takes the report.
            Global.USED_BASE_URL = "http://127.0.0.1:" + ApiTestServer.FreePort();
            // BaseUrls is static and shared. The first entry is restored in finally even if an
            // assertion fails.
            RestService.BaseUrls[0] = _api.BaseUrl;
            try
            {
                // Hosts() starts with the host in use, followed by the base URLs.
                Assert.Equal(new[] { Global.USED_BASE_URL, _api.BaseUrl }, DiagUploader.Hosts().Take(2));
                var seen = new List<int>();
                // The progress callback receives the attempt number, counting from 1.
                DiagUploader.Result r = DiagUploader.Upload("demo@example.com", "B-TEST02", "report", "Off", (i, n) => seen.Add(i), CancellationToken.None);
                Assert.True(r.Ok, r.LastError);
                Assert.Equal(_api.BaseUrl, r.Host);
                Assert.Equal(2, r.Attempts);
                Assert.Equal(new[] { 1, 2 }, seen);
            }
            finally { RestService.BaseUrls[0] = first; }
        }

        [Fact]
        public void Upload_stops_on_400_and_429()
        {
            RestService.Instance.GetSession();
            // A report without a code is refused with 400; the other hosts are not tried.
            DiagUploader.Result bad = DiagUploader.Upload("demo@example.com", "", "report", "Off", null, CancellationToken.None);
            Assert.False(bad.Ok);
            Assert.Contains("400", bad.LastError);
            Assert.Equal(1, bad.Attempts);

            // Five accepted uploads. The sixth, B-TEST09, is then refused with 429 and is not
            // retried on another host.
            for (int i = 0; i < 5; i++)
                Assert.True(DiagUploader.Upload("demo@example.com", "B-TEST0" + i, "report", "Off", null, CancellationToken.None).Ok);
            DiagUploader.Result limited = DiagUploader.Upload("demo@example.com", "B-TEST09", "report", "Off", null, CancellationToken.None);
            Assert.False(limited.Ok);
            Assert.Contains("429", limited.LastError);
            Assert.Equal(1, limited.Attempts);
        }
    }
}

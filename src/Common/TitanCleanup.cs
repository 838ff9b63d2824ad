using System;
using System.Text;
using DotRas;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// The forced cleanup when disconnecting through the UI did not end the tunnel: hangs up the
    /// program's dialer entry, stops its own V2Ray engine and OpenVPN processes, puts back the
    /// system proxy and DNS, and removes its stale DNS policy rules. The connection watch then
    /// sees the tunnel gone and brings the main page in step.
    /// </summary>
    public static class TitanCleanup
    {
        public static string Run(string reason)
        {
            var sb = new StringBuilder();
            Step(sb, "dialer", () =>
            {
                int n = 0;
                foreach (RasConnection c in RasConnection.GetActiveConnections())
                {
                    if (!string.Equals(c.EntryName, Global.APP_NAME, StringComparison.OrdinalIgnoreCase)) continue;
                    c.HangUp();
                    n++;
                }
                return "hung up " + n;
            });
            Step(sb, "engine", () =>
            {
                Global.singBox.Stop();
                return DnsGuard.KillOwn(DnsGuard.ENGINE_EXES, 3000) ? "stopped" : "unknown";
            });
            Step(sb, "openvpn", () =>
            {
                bool killed = DnsGuard.KillOwn(DnsGuard.OPENVPN_EXES, 3000);
                ConnectionMonitor.ForgetOpenVpn();
                return killed ? "stopped" : "unknown";
            });
            Step(sb, "proxy", () => { VpnClient.Proxy.RemoveProxy(); return "removed"; });
            Step(sb, "dns", () =>
            {
                Global.IsConnected = false;
                DnsGuard.SetAppConnected(false);
                return DnsProtectionManager.Disable() ? "restored" : "busy";
            });
            Step(sb, "dns policy", () => "removed " + NetworkHealer.CleanupStaleDnsPolicy(true));
            string done = sb.ToString().Trim();
            ConnectionMonitor.Log("cleanup " + reason + ": " + done);
            return done;
        }

        private static void Step(StringBuilder sb, string name, Func<string> step)
        {
            string result;
            try { result = step(); }
            catch (Exception ex) { result = "failed " + DiagExtras.Cut(ex.Message, 80); }
            sb.Append(name + ": " + result + "; ");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Ikev2VPN.V2ray;
using Microsoft.Win32;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// The on-site report that basic repair uploads and the AI tools read, and the repairs of what
    /// the program leaves in Windows: its DNS policy (NRPT) rules, its V2Ray engine, the WAN
    /// Miniport adapters the dialer uses.
    /// </summary>
    public static class NetworkHealer
    {
        /// <summary>
        /// Where Windows keeps NRPT rules: the policy one and the local one that
        /// Add-DnsClientNrptRule writes.
        /// </summary>
        private static readonly string[] NrptKeys =
        {
            @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig",
            @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig"
        };

        private static readonly string[] DialerMiniports = { "WAN Miniport (IKEv2)", "WAN Miniport (SSTP)", "WAN Miniport (L2TP)", "WAN Miniport (PPTP)" };

        /// <summary>
        /// The report: the diag code on its first line, then sections that each start on a new
        /// line with a [Heading]. A section that fails says so and the others still come.
        /// </summary>
        public static string BuildDiagReport(string code)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Diag code: " + code);
            sb.AppendLine(string.Format("{0} {1} (Build {2}), {3}, {4:yyyy-MM-dd HH:mm:ss}", Global.APP_NAME, Global.APP_VERSION,
                Global.BUILD_NUMBER, Global.OS_VERSION, DateTime.Now));
            Section(sb, "[Connection]", () => "  protocol " + Global.selectedProtocol + ", connected " + Global.IsConnected
                + ", OpenVPN " + ConnectionMonitor.OpenVpnState + ", V2Ray engine " + (Global.singBox.IsRunning ? "running" : "stopped"));
            Section(sb, "[Connection log]", () => string.Join(Environment.NewLine, ConnectionMonitor.RecentLog().Select(l => "  " + l)));
            Section(sb, "[Dial errors]", DiagExtras.DescribeRasErrors);
            Section(sb, "[VPN entry]", RasEntryGuard.Describe);
            Section(sb, "[Connection proxy]", ConnProxy.Describe);
            Section(sb, "[Security products]", DiagExtras.DescribeSecurityProducts);
            Section(sb, "[Other VPNs]", PcHints.DescribeOtherVpns);
            Section(sb, "[Network hints]", PcHints.DescribeNetworkHints);
            Section(sb, "[Root certificates]", PcHints.DescribeRoots);
            Section(sb, "[DNS]", () => "  protection " + DnsProtectionManager.CurrentStatus() + ", policy " + Global.dnsProtectPolicy
                + ", leftover DNS policy rules " + CountTitanNrptRules(null) + Environment.NewLine + DnsGuard.Describe());
            Section(sb, "[OpenVPN]", OpenVpnRouteSession.DiagnosticText);
            Section(sb, "[V2Ray engine]", () => string.Join(Environment.NewLine, SingBoxManager.RecentLog.ToArray().Reverse().Take(40).Reverse().Select(l => "  " + l)));
            Section(sb, "[LAN names]", () => string.Join(Environment.NewLine,
                LanHosts.AutoEntries().Select(kv => "  found " + kv.Key + " " + kv.Value)
                .Concat(LanHosts.ManualEntries().Select(kv => "  manual " + kv.Key + " " + kv.Value))));
            return sb.ToString();
        }

        private static void Section(StringBuilder sb, string heading, Func<string> body)
        {
            sb.AppendLine(heading);
            string text;
            try { text = body() ?? ""; }
            catch (Exception ex) { text = "  (error: " + DiagExtras.Cut(ex.Message, 100) + ")"; }
            text = text.TrimEnd();
            // A line of the body starting with '[' would read as a new section.
            sb.AppendLine(text.Length == 0 ? "  (none)" : string.Join(Environment.NewLine,
                text.Replace("\r\n", "\n").Split('\n').Select(l => l.StartsWith("[") ? " " + l : l)));
        }

        /// <summary>
        /// Counts the NRPT rules this program made (their comment or display name carries the app
        /// name); each rule's key is added to names when a list is given.
        /// </summary>
        public static int CountTitanNrptRules(List<string> names)
        {
            int count = 0;
            foreach (string path in OwnNrptRules())
            {
                count++;
                if (names != null) names.Add(path);
            }
            return count;
        }

        private static List<string> OwnNrptRules()
        {
            var rules = new List<string>();
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                foreach (string parent in NrptKeys)
                {
                    using (RegistryKey key = hklm.OpenSubKey(parent, false))
                    {
                        if (key == null) continue;
                        foreach (string rule in key.GetSubKeyNames())
                        {
                            using (RegistryKey r = key.OpenSubKey(rule, false))
                            {
                                string label = (r?.GetValue("Comment") as string ?? "") + " " + (r?.GetValue("DisplayName") as string ?? "");
                                if (label.IndexOf(Global.APP_NAME, StringComparison.OrdinalIgnoreCase) >= 0) rules.Add(parent + "\\" + rule);
                            }
                        }
                    }
                }
            }
            return rules;
        }

        /// <summary>
        /// Removes the program's NRPT rules. Without force they stay while its engine runs, since
        /// that engine may still rely on them. Returns how many were removed.
        /// </summary>
        public static int CleanupStaleDnsPolicy(bool force)
        {
            if (!force && IsOwnEngineRunning()) return 0;
            int removed = 0;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                foreach (string path in OwnNrptRules())
                {
                    try { hklm.DeleteSubKeyTree(path, false); removed++; }
                    catch (Exception ex) { ConnectionMonitor.Log("dns policy rule not removed: " + ex.GetType().Name); }
                }
            }
            if (removed > 0)
            {
                DnsProtectionManager.FlushDns();
                ConnectionMonitor.Log("dns policy rules removed: " + removed);
            }
            return removed;
        }

        /// <summary>
        /// True when the program's own V2Ray engine runs, or when that can't be told.
        /// </summary>
        public static bool IsOwnEngineRunning()
        {
            return DnsGuard.AnyOwnRunning(DnsGuard.ENGINE_EXES);
        }

        /// <summary>
        /// Restarts the WAN Miniport adapters the dialer uses (IKEv2, SSTP, L2TP, PPTP).
        /// </summary>
        public static void ResetWanMiniport()
        {
            string names = string.Join(",", DialerMiniports.Select(n => "'" + n.Replace("'", "''") + "'"));
            string script = "$ProgressPreference = 'SilentlyContinue'; Get-PnpDevice -Class Net | Where-Object { @(" + names + ") -contains $_.FriendlyName } | "
                + "ForEach-Object { Disable-PnpDevice -InstanceId $_.InstanceId -Confirm:$false -ErrorAction SilentlyContinue; "
                + "Enable-PnpDevice -InstanceId $_.InstanceId -Confirm:$false -ErrorAction SilentlyContinue; $_.FriendlyName }";
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(psi))
            {
                string timeoutNote = p.StandardOutput.ReadToEndAsync().Wait(30000) ? "" : " (timed out)";
                if (!p.HasExited) { try { p.Kill(); } catch { } }
                ConnectionMonitor.Log("wan miniports restarted" + timeoutNote);
            }
        }
    }
}

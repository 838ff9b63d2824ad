/*
 * Builds plain-text diagnostic sections for a report: a capped in-memory list of the app's own
 * dial errors, recent RasClient entries from the Application event log, Security Center products
 * read through WMI, and running processes matched against a fixed product table. Each slow source
 * goes through Bounded, which runs it on a pool task and stops waiting after a timeout, so a
 * report call still returns if a query hangs. The dial-error queue is the only shared mutable
 * state and one lock guards it, so NoteRasError and DescribeRasErrors may run on different
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ikev2VPN.Common
{
    // Extra diagnostics: Windows dial errors, RasClient events from the event log, and the
    // security products, other VPNs and emulators that can get in the way of the dial.
    public static class DiagExtras
    {
        /// <summary>
        /// Guards _rasErrors only; nothing else in this class is mutable.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Holds at most 20 lines, oldest first, so the 21st error pushes out the first one.
        /// </summary>
        private static readonly Queue<string> _rasErrors = new Queue<string>();

        // Keeps the last twenty dial errors the app has seen.
        public static void NoteRasError(string protocol, string entry, string code, string message)
        {
            // Null fields become empty text and the message is flattened to a single line of at
            // most 160 characters, so each error stays one report row.
            string line = string.Format("{0} {1} entry={2} error={3} {4}",
                DateTime.Now.ToString("MM-dd HH:mm:ss"), protocol ?? "", entry ?? "", code ?? "", Cut(message, 160));
            lock (_lock)
            {
                // Enqueue and trim happen under the same lock, so a reader never sees more than 20
                // entries.
                _rasErrors.Enqueue(line);
                while (_rasErrors.Count > 20) _rasErrors.Dequeue();
            }
        }

        public static string DescribeRasErrors()
        {
            var sb = new StringBuilder();
            string[] mine;
            // Copies a snapshot under the lock so the formatting below runs without holding it.
            lock (_lock) mine = _rasErrors.ToArray();
            sb.AppendLine("  app dial errors since start: " + (mine.Length == 0 ? "none" : mine.Length.ToString()));
            foreach (string l in mine) sb.AppendLine("    " + l);

            sb.AppendLine("  RasClient events, last 24 h, newest first (20227 = dial failed, 20226 = disconnected, 20225 = connected):");

            // The event-log read gets at most 10 seconds; on timeout or error a marker line takes
            // its place.
            sb.Append(Bounded(() => ReadRasClientEvents(), 10000));
            return sb.ToString();
        }

        private static string ReadRasClientEvents()
        {
            var sb = new StringBuilder();
            // XPath filter: provider RasClient and created within 86400000 ms, which is 24 hours,
            // of now.
            var q = new EventLogQuery("Application", PathType.LogName,
                "*[System[Provider[@Name='RasClient'] and TimeCreated[timediff(@SystemTime) <= 86400000]]]");
            // Reading newest first means the 15-row cap below keeps the most recent events.
            q.ReverseDirection = true;
            int rows = 0;
            using (var reader = new EventLogReader(q))
            {
                EventRecord r;
                while ((r = reader.ReadEvent()) != null)
                using (r)
                {
                    // Checked before counting, so at most 15 rows are written; the using still
                    // disposes the record when the loop breaks.
                    if (rows >= 15) break;
                    rows++;
                    string msg = "";
                    // FormatDescription can throw or return null when the message text cannot be
                    // rendered; the raw property values joined by " | " are used instead.
                    try { msg = r.FormatDescription() ?? ""; } catch { }
                    if (string.IsNullOrEmpty(msg))
                    {
                        try { msg = string.Join(" | ", r.Properties.Select(p => Convert.ToString(p.Value))); }
                        catch { }
                    }
                    // Collapses line breaks and runs of spaces so each event fits on one line
                    // before it is cut to 220 characters.
                    msg = Regex.Replace(msg, @"\s+", " ").Trim();
                    string code = "";
                    // Only the dial-failed and disconnected ids get a code suffix; other ids get
                    // none.
                    if (r.Id == 20227 || r.Id == 20226) code = RasEventCode(r, msg);
                    string when = r.TimeCreated.HasValue ? r.TimeCreated.Value.ToString("MM-dd HH:mm:ss") : "?";
                    sb.AppendLine("    " + when + " id=" + r.Id + code + " " + Cut(msg, 220));
                }
            }
            if (rows == 0) sb.AppendLine("    (none)");
            return sb.ToString();
        }

        // RasClient 20227 and 20226 carry the error as the final data item. Reading the event's
        // Properties is more reliable than parsing the formatted text, with a last-number
        // fallback kept for safety.
        private static string RasEventCode(EventRecord r, string msg)
        {
            try
            {
                var props = r.Properties;
                if (props != null && props.Count > 0)
                {
                    // Invariant culture keeps the number free of local separators; only a whole
                    // integer is accepted, so a value of "123" yields " code=123".
                    string s = Convert.ToString(props[props.Count - 1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    long v;
                    if (!string.IsNullOrEmpty(s) && long.TryParse(s.Trim(), out v)) return " code=" + v;
                }
            }
            catch { }
            // Fallback takes the last run of digits followed only by non-digits, so "error 123."
            // gives 123; with no digits at all the suffix is empty.
            var m = Regex.Match(msg ?? "", @"(\d+)\D*$");
            return m.Success ? " code=" + m.Groups[1].Value : "";
        }

        public static string DescribeSecurityProducts()
        {
            var sb = new StringBuilder();
            // WMI and the process scan each get their own limit, 10 s and 5 s, so one hanging does
            // not hide the other.
            sb.Append(Bounded(() => ReadSecurityCenter(), 10000));
            sb.Append(Bounded(() => ReadKnownProcesses(), 5000));
            return sb.ToString();
        }

        private static string ReadSecurityCenter()
        {
            var sb = new StringBuilder();
            // Each class is queried in its own try, so a failure for one is reported on its line
            // while the others still print.
            foreach (var wmiClass in new[] { "AntiVirusProduct", "FirewallProduct", "AntiSpywareProduct" })
            {
                try
                {
                    var items = new List<string>();
                    using (var s = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT displayName, productState FROM " + wmiClass))
                    {
                        foreach (ManagementBaseObject m in s.Get())
                        using (m)
                        {
                            string name = Convert.ToString(m["displayName"]);
                            // A missing or non-numeric productState stays 0, which prints as
                            // "off".
                            uint state = 0; try { state = Convert.ToUInt32(m["productState"]); } catch { }
                            // Bits 12 to 15 give the on/off state and bits 4 to 7 the definitions
                            // state; for 0x061100, (state >> 12) & 0xf is 1 ("on") and (state >>
                            // 4) & 0xf is 0, so "out of date" is not added.
                            uint onOff = (state >> 12) & 0xf, drift = (state >> 4) & 0xf;
                            // Values other than 0 to 3 are printed as a raw number.
                            string status = onOff == 1 ? "on" : onOff == 3 ? "expired" : onOff == 2 ? "snoozed" : onOff == 0 ? "off" : "state " + onOff;
                            items.Add(string.Format("{0} [{1}{2}, 0x{3:X6}]", name, status, drift == 1 ? ", out of date" : "", state));
                        }
                    }
                    sb.AppendLine("  " + wmiClass + ": " + (items.Count == 0 ? "(none)" : string.Join("; ", items)));
                }
                catch (Exception ex) { sb.AppendLine("  " + wmiClass + ": unavailable (" + Cut(ex.Message, 80) + ")"); }
            }
            return sb.ToString();
        }

        // Each product is a name with its executable names after it; the first name in the line is
        // what we say. The list covers security suites, other VPNs and Android emulators.
        private static readonly string[][] Known = new string[][] {
            new[] { "360 安全卫士/杀毒", "360tray", "360sd", "360safe", "ZhuDongFangYu", "360rp", "360rps" },
            new[] { "火绒 Huorong", "HipsTray", "HipsDaemon", "HipsMain", "usysdiag" },
            new[] { "腾讯电脑管家", "QQPCTray", "QQPCRTP", "QQPCMgr" },
            new[] { "金山毒霸", "kxetray", "kxescore", "kxemain" },
            new[] { "2345 安全卫士", "2345SafeTray", "2345SafeCenterSvc" },
            new[] { "AhnLab V3", "V3LTray", "V3LSvc", "V3Svc", "V3Tray", "ASDSvc" },
            new[] { "ALYac 알약", "AYAgent", "AYAgent.aye", "AYRTSrv", "AYRTSrv.aye" },
            new[] { "Kaspersky", "avp", "avpui" },
            new[] { "ESET", "ekrn", "egui" },
            new[] { "Avast/AVG", "AvastUI", "AvastSvc", "AVGUI", "AVGSvc" },
            new[] { "McAfee", "mcshield", "McUICnt", "mfemms" },
            new[] { "Bitdefender", "bdagent", "vsserv" },
            new[] { "快连 LetsVPN", "LetsPRO", "letsvpn" },
            new[] { "Clash", "clash", "clash-win64", "Clash for Windows", "clash-verge", "verge-mihomo", "mihomo" },
            new[] { "v2rayN", "v2rayN" },
            new[] { "Shadowsocks", "Shadowsocks", "sslocal", "ss-local" },
            new[] { "Astrill", "astrill" },
            new[] { "ExpressVPN", "ExpressVPN", "expressvpnd" },
            new[] { "NordVPN", "NordVPN", "nordvpn-service" },
            new[] { "WireGuard", "wireguard" },
            new[] { "OpenVPN GUI", "openvpn-gui" },
            new[] { "OpenVPN Connect", "OpenVPNConnect" },
            new[] { "SoftEther VPN", "vpnclient_x64", "vpncmgr" },
            new[] { "Radmin VPN", "RvRvpnGui", "RadminVPN" },
            new[] { "ZeroTier", "zerotier_desktop_ui", "zerotier-one_x64" },
            new[] { "Tailscale", "tailscale-ipn", "tailscaled" },
            new[] { "BlueStacks", "HD-Player", "BlueStacks", "BstkSVC" },
            new[] { "LDPlayer 雷电", "dnplayer", "LdVBoxHeadless" },
            new[] { "Nox 夜神", "Nox", "NoxVMHandle" },
            new[] { "MuMu", "MuMuPlayer", "NemuPlayer", "MuMuVMMHeadless" },
            new[] { "MEmu 逍遥", "MEmu", "MEmuHeadless" },
        };

        // The security suite running right now, by executable name, from the first four rows of
        // the same list the log report uses - so it always agrees with what is written there.
        // Returns the first word of the product name, or "" when none is running.
        public static string RunningSecuritySuite()
        {
            try
            {
                // Only the first four rows are looked at, and never more rows than the table
                // holds.
                for (int k = 0; k < 4 && k < Known.Length; k++)
                {
                    var row = Known[k];
                    for (int i = 1; i < row.Length; i++)
                    {
                        Process[] found = null;
                        // A failed lookup counts as not running.
                        try { found = Process.GetProcessesByName(row[i]); } catch { }
                        if (found == null || found.Length == 0) continue;
                        // Only the presence of a process matters, so the handles are released
                        // before returning.
                        foreach (Process p in found) { try { p.Dispose(); } catch { } }
                        string name = row[0];
                        // Returns the text up to the first space; a name with no space is returned
                        // whole.
                        int cut = name.IndexOf(' ');
                        return cut > 0 ? name.Substring(0, cut) : name;
                    }
                }
            }
            catch { }
            // Also the result when anything above throws.
            return "";
        }

        // Which of the known products has a process running right now.
        private static string ReadKnownProcesses()
        {
            // Case-insensitive, so an executable listed in the table with different casing from
            // the running process still matches.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Process p in Process.GetProcesses())
            {
                // Reading ProcessName can throw if the process has exited meanwhile; that process
                // is skipped, and every handle is disposed either way.
                try { names.Add(p.ProcessName); }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }
            var found = new List<string>();
            foreach (var row in Known)
            {
                // Skip(1) leaves out the display name; repeated executable names in a row are
                // reported once.
                var hit = row.Skip(1).Where(n => names.Contains(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (hit.Count > 0) found.Add(row[0] + " (" + string.Join(", ", hit) + ")");
            }
            // Always returns exactly one line, ending in a newline, even when nothing matched.
            return "  running security / other VPN / emulator: " + (found.Count == 0 ? "none of the known list" : string.Join(" · ", found)) + Environment.NewLine;
        }

        // Runs on a worker and Task.Wait's only up to ms, so the caller's thread - with WMI
        // among the things that can hang - never waits longer. Bounded work can still run to
        // completion in the background; that is fine.
        private static string Bounded(Func<string> f, int ms)
        {
            try
            {
                // The work runs on a thread-pool thread, and this call only waits for it.
                var t = Task.Run(f);
                // Wait returns false on timeout while the task keeps running; an exception thrown
                // by f comes back from Wait wrapped in an AggregateException.
                if (t.Wait(ms)) return t.Result ?? "";
                return "    (timed out after " + ms + " ms)" + Environment.NewLine;
            }
            catch (AggregateException ex)
            {
                // Reports the inner exception, which carries f's own message rather than the
                // wrapper's.
                var inner = ex.InnerException ?? ex;
                return "    (error: " + Cut(inner.Message, 100) + ")" + Environment.NewLine;
            }
            catch (Exception ex) { return "    (error: " + Cut(ex.Message, 100) + ")" + Environment.NewLine; }
        }

        public static string Cut(string s, int n)
        {
            // Null becomes empty, and CR and LF turn into spaces before trimming, so n counts
            // characters of the flattened text; "a\r\nb" becomes "a  b" before the length check.
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= n ? s : s.Substring(0, n);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// Office names (NAS, printers) that must still open by name while V2Ray is connected: the
    /// engine resolves names then, so it is given each name with its office address. The names
    /// are found from this PC's connected network drives and printers (AutoEntries) or entered
    /// by hand (ManualEntries, kept in a file under the user's application data).
    /// </summary>
    public static class LanHosts
    {
        private static readonly object _gate = new object();
        private static Dictionary<string, string> _auto = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Regex RxLabel = new Regex(@"^[A-Za-z0-9](?:[A-Za-z0-9_-]{0,61}[A-Za-z0-9])?$");

        private static string ManualFile()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Global.APP_NAME, "lan_hosts.txt");
        }

        /// <summary>
        /// 10/8, 172.16/12 and 192.168/16, written as a plain dotted IPv4 address.
        /// </summary>
        public static bool IsPrivateV4(string text)
        {
            IPAddress ip;
            if (string.IsNullOrEmpty(text) || text.Count(c => c == '.') != 3 || !IPAddress.TryParse(text, out ip)
                || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = ip.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }

        /// <summary>
        /// A host name: dot-separated labels of letters, digits, '-' and '_', none starting or
        /// ending with '-', at most 253 characters, and not an address.
        /// </summary>
        public static bool IsGoodName(string name)
        {
            IPAddress ip;
            if (string.IsNullOrEmpty(name) || name.Length > 253 || IPAddress.TryParse(name, out ip)) return false;
            return name.TrimEnd('.').Split('.').All(l => RxLabel.IsMatch(l));
        }

        public static Dictionary<string, string> AutoEntries()
        {
            lock (_gate) return new Dictionary<string, string>(_auto, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The saved manual list, one "name address" pair a line; lines that are not such a pair
        /// are skipped.
        /// </summary>
        public static Dictionary<string, string> ManualEntries()
        {
            var manual = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string file = ManualFile();
                if (!File.Exists(file)) return manual;
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 2 && IsGoodName(p[0]) && IsPrivateV4(p[1])) manual[p[0]] = p[1];
                }
            }
            catch { }
            return manual;
        }

        public static void SaveManual(Dictionary<string, string> manual)
        {
            string file = ManualFile();
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, manual.Select(kv => kv.Key + " " + kv.Value), new UTF8Encoding(false));
        }

        /// <summary>
        /// The found names with the manual ones over them.
        /// </summary>
        public static Dictionary<string, string> Entries()
        {
            Dictionary<string, string> all = AutoEntries();
            foreach (var kv in ManualEntries()) all[kv.Key] = kv.Value;
            return all;
        }

        /// <summary>
        /// The server part of a share or printer path: "\\nas\photos" gives "nas".
        /// </summary>
        internal static string ServerOf(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\")) return null;
            string server = path.Substring(2).Split('\\')[0].Trim();
            return server.Length == 0 ? null : server;
        }

        /// <summary>
        /// Finds the server names of the connected network drives and printers and keeps those
        /// that resolve to an office address, within about ms milliseconds.
        /// </summary>
        public static void Refresh(int ms)
        {
            var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> names;
            try { names = ConnectedServerNames(); }
            catch (Exception ex) { ConnectionMonitor.Log("lan names not read: " + ex.GetType().Name); names = new List<string>(); }
            var lookups = names.Where(IsGoodName).Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(n => n, n => Dns.GetHostAddressesAsync(n), StringComparer.OrdinalIgnoreCase);
            try { Task.WaitAll(lookups.Values.ToArray(), ms); } catch { }
            foreach (var kv in lookups)
            {
                if (kv.Value.Status != TaskStatus.RanToCompletion) continue;
                IPAddress office = kv.Value.Result.FirstOrDefault(a => IsPrivateV4(a.ToString()));
                if (office != null) found[kv.Key] = office.ToString();
            }
            lock (_gate) _auto = found;
        }

        private static List<string> ConnectedServerNames()
        {
            var names = new List<string>();
            foreach (string query in new[]
            {
                "SELECT RemoteName FROM Win32_NetworkConnection",
                "SELECT ProviderName FROM Win32_MappedLogicalDisk",
                "SELECT ServerName FROM Win32_Printer WHERE Network = TRUE"
            })
            {
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        foreach (PropertyData p in mo.Properties)
                        {
                            string server = ServerOf(p.Value as string);
                            if (server != null) names.Add(server);
                        }
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// While V2Ray is connected, runs the engine again so the current names resolve at once.
        /// </summary>
        public static void Apply()
        {
            if (!Global.IsConnected || Global.selectedProtocol != Global.PROTOCOL_V2RAY || !Global.singBox.IsRunning) return;
            Dictionary<string, string> entries = Entries();
            bool ok = Global.singBox.Restart(entries);
            ConnectionMonitor.Log("lan names applied: " + entries.Count + (ok ? "" : " (engine not restarted)"));
        }
    }
}

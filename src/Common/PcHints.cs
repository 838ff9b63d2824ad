/*
 * Builds diagnostic text about the machine for VPN troubleshooting and can prune expired roots
 * from the machine root store. DescribeRoots counts certificates in three stores and turns the
 * machine root count into a rough IKE_AUTH size estimate, warning past ROOT_WARN.
 * CleanExpiredRoots exports a backup, reimports it to check the count, then removes only expired
 * roots without a system marker, and RestoreRoots adds a backup back. Both write a timestamped
 * summary through Save to a per-user registry value that DescribeRoots reads back.
 * DescribeOtherVpns and DescribeNetworkHints scan uninstall keys, adapters and recent OpenVPN logs
 * for conflicts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// Root-store count / other VPN / network-card hints, plus cleanup and restore of expired root certificates.
    /// </summary>
    public static class PcHints
    {
        /// <summary>
        /// Compared with the machine root count in DescribeRoots, and with the count left after
        /// CleanExpiredRoots.
        /// </summary>
        public const int ROOT_WARN = 400;     // Above this, the IKEv2 message may exceed the server limit (error 809) — warn only past this.
        /// <summary>
        /// Lies below ROOT_WARN, so a cleanup with 301 to 400 roots still removes expired entries
        /// even though no warning was shown.
        /// </summary>
        public const int ROOT_CLEAN = 300;     // At or below this, cleanup does nothing.

        /// <summary>
        /// Used only for the estimate in DescribeRoots, 1300 plus 20 per root: 400 roots give 9,300
        /// bytes and 436 roots give 10,020, just over the 10,000 stated limit.
        /// </summary>
        private const int IKE_BASE = 1300;    // Fixed header (IKE_SA_INIT + signature cert + AUTH).
        private const int PER_ROOT = 20;      // Size added per root certificate.

        public static string DescribeRoots()
        {
            StringBuilder sb = new StringBuilder();
            int exp1 = 0, exp2 = 0, exp3 = 0;
            // -1 marks a store that could not be read; it is printed as is, so the output shows -1
            // rather than hiding the failure.
            int rootCount = -1, authRootCount = -1, rootCountUser = -1;
            // Only a failure on the machine root store is reported with its message; failures on
            // the other two stores just leave -1.
            try { rootCount = Count(StoreName.Root, StoreLocation.LocalMachine, out exp1); }
            catch (Exception e) { sb.AppendLine("  LocalMachine\\Root: error " + DiagExtras.Cut(e.Message, 80)); }
            try { authRootCount = CountAuthRoot(out exp2); } catch { }
            try { rootCountUser = Count(StoreName.Root, StoreLocation.CurrentUser, out exp3); } catch { }

            sb.AppendLine("  LocalMachine\\Root: " + rootCount + " (expired " + exp1 + ") · AuthRoot: " + authRootCount + " (expired " + exp2 + ") · CurrentUser\\Root: " + rootCountUser + " (expired " + exp3 + ")");

            // A failed read (-1) is clamped to 0, so the estimate falls back to the bare 1,300 and
            // no warning appears.
            int n = Math.Max(rootCount, 0);
            int est = IKE_BASE + PER_ROOT * n;
            sb.AppendLine("  estimated IKEv2 IKE_AUTH size: ~" + est.ToString("N0") + " bytes (server limit 10,000)");
            // Strictly greater than ROOT_WARN, so exactly 400 roots gives no warning.
            if (n > ROOT_WARN)
                sb.AppendLine("  WARNING: too many root certificates — IKEv2 message may exceed the server limit (error 809). Use Repair (backs up, removes expired roots only).");
            sb.AppendLine("  last root cleanup: " + LastRootCleanup());
            return sb.ToString();
        }

        // Count certificates and count expired ones (no deletion).
        static int Count(StoreName name, StoreLocation loc, out int expired)
        {
            expired = 0;
            X509Store store = new X509Store(name, loc);
            try
            {
                // OpenExistingOnly makes a missing store throw instead of being created, and the
                // callers catch that.
                store.Open(OpenFlags.OpenExistingOnly);
                DateTime now = DateTime.Now;
                foreach (X509Certificate2 c in store.Certificates)
                {
                    // NotAfter is in local time and is compared with local now; a certificate
                    // whose date cannot be read is left out of the expired count but still counts
                    // toward the total.
                    try { if (c.NotAfter < now) expired++; } catch { }
                }
                return store.Certificates.Count;
            }
            finally { store.Close(); }
        }

        static int CountAuthRoot(out int expired)
        {
            // AuthRoot is counted only from the machine location; its total is printed but never
            // enters the size estimate.
            return Count(StoreName.AuthRoot, StoreLocation.LocalMachine, out expired);
        }

        static string LastRootCleanup()
        {
            try
            {
                // Reads the value written by Save: a missing key or missing value gives none, and
                // any error gives ?.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG))
                {
                    if (k == null) return "none";
                    return Convert.ToString(k.GetValue("Last", "none"));
                }
            }
            catch { return "?"; }
        }

        // ---- Auto cleanup (root certificates): backup → remove only expired from LocalMachine\Root → verify ---

        const string REG = @"Software\IxsaTix\RootCleanup";

        /// <summary>
        /// Expired roots only. System roots (Microsoft etc.) always stay, valid roots never touched.
        /// Only acts if the root count is above ROOT_CLEAN.
        /// </summary>
        public static string CleanExpiredRoots(string reason)
        {
            StringBuilder sb = new StringBuilder();
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                // ReadWrite is needed for Remove; opening the machine store for writing usually
                // needs administrator rights, and a failure lands in the catch below, which saves
                // the error.
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                int before = store.Certificates.Count;
                // At or below ROOT_CLEAN nothing is touched, but the outcome is still saved so the
                // last-cleanup line reflects this run.
                if (before <= ROOT_CLEAN)
                {
                    sb.Append("roots " + before + " <= " + ROOT_CLEAN + ", nothing to do");
                    Save(reason + " " + sb);
                    return sb.ToString();
                }
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxsaTix");
                Directory.CreateDirectory(dir);
                // The name carries a timestamp to the second, so each run writes its own backup
                // unless two runs fall in the same second.
                string bak = Path.Combine(dir, "root_backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sst");
                // The backup holds the whole store, not just the expired roots, so RestoreRoots
                // can put back any of them.
                byte[] export = store.Certificates.Export(X509ContentType.SerializedStore);
                File.WriteAllBytes(bak, export);
                // Don't delete if backup is questionable
                X509Certificate2Collection test = new X509Certificate2Collection();
                // Reimporting the written file and matching its count to before catches a
                // truncated or unreadable backup; on a mismatch the method stops before removing
                // anything.
                test.Import(bak);
                if (test.Count != before)
                {
                    sb.Append("backup check failed (" + test.Count + " of " + before + "), nothing removed");
                    Save(reason + " " + sb);
                    return sb.ToString();
                }
                // Remove expired only
                DateTime now = DateTime.Now;
                // Candidates are collected first and removed in a second loop, which keeps the
                // scan apart from the removals.
                List<X509Certificate2> expired = new List<X509Certificate2>();
                int systemKept = 0;
                foreach (X509Certificate2 c in store.Certificates)
                {
                    try
                    {
                        // Roots still valid now are kept whatever their subject, and a certificate
                        // whose properties throw is skipped and left in place.
                        if (c.NotAfter >= now) continue;
                        // Expired roots with a system marker are counted in the report but kept.
                        if (IsSystemRoot(c)) { systemKept++; continue; }
                        expired.Add(c);
                    }
                    catch { }
                }
                int removed = 0, failed = 0;
                foreach (X509Certificate2 c in expired)
                {
                    // Each removal is tried on its own; failures are counted and reported but do
                    // not stop the rest.
                    try { store.Remove(c); removed++; } catch { failed++; }
                }
                int after = store.Certificates.Count;
                // With 450 roots and 60 expired, 5 of them system roots, and all removals
                // succeeding, this reads "roots 450 -> 395, expired removed 55, expired system
                // roots kept 5, backup" followed by the file path.
                sb.AppendFormat("roots {0} -> {1}, expired removed {2}{3}, expired system roots kept {4}, backup {5}", before, after, removed, failed > 0 ? " (failed " + failed + ")" : "", systemKept, bak);
                // Valid roots are never removed to get under the limit; the note only says the
                // count is still above ROOT_WARN.
                if (after > ROOT_WARN) sb.Append(" — still over " + ROOT_WARN + ", valid roots left as they are");
                Save(reason + " " + sb);
                return sb.ToString();
            }
            catch (Exception e)
            {
                // Any error, such as failing to open the store or write the backup, is cut to 120
                // characters and still saved, so the last-cleanup line shows it.
                sb.Append("error " + DiagExtras.Cut(e.Message, 120));
                Save(reason + " " + sb);
                return sb.ToString();
            }
            finally { store.Close(); }
        }

        // System roots never delete even if expired
        static readonly string[] SystemRootMarks = { "Microsoft", "NO LIABILITY ACCEPTED", "Thawte Timestamping CA", "Copyright (c) 1997 Microsoft Corp." };

        static bool IsSystemRoot(X509Certificate2 c)
        {
            string subj = "";
            try { subj = c.Subject ?? ""; } catch { }
            // Case-insensitive substring match anywhere in the subject, so a mark found in any
            // field counts. An unreadable subject becomes empty and matches no mark.
            return SystemRootMarks.Any(m => subj.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Put back a backup (.sst) made beforehand. Returns (before -> after) log.
        /// Only adds the certificates of the file, never removes roots.
        /// </summary>
        public static string RestoreRoots(string file)
        {
            X509Certificate2Collection coll = new X509Certificate2Collection();
            // The file is imported before the store opens, and this method has no catch, so an
            // unreadable file throws to the caller without touching the store.
            coll.Import(file);
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                int before = store.Certificates.Count;
                store.AddRange(coll);
                // The log line puts the file's certificate count next to the store count before
                // and after, so the two can be compared.
                string s = "restore " + file + ": " + coll.Count + " certs in file, roots " + before + " -> " + store.Certificates.Count;
                Save(s);
                return s;
            }
            finally { store.Close(); }
        }

        static void Save(string line)
        {
            // Each call overwrites the single Last value, so the registry keeps only the most
            // recent cleanup or restore; the connection log gets the same line without the
            // timestamp.
            string s = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line;
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG)) if (k != null) k.SetValue("Last", s); }
            catch { }
            try { ConnectionMonitor.Log("roots " + line); } catch { }
        }

        // ---- Other VPN / accelerator installed or running ---

        static readonly string[] OtherVpnNames = {
            "小地球", "地球仪", "地球儀", "Clash", "mihomo", "Verge", "Panda", "熊猫", "快连",
            "LetsVPN", "Shadowsocks", "v2rayN", "Astrill", "ExpressVPN", "NordVPN", "WireGuard",
            "OpenVPN", "SoftEther", "Radmin", "ZeroTier", "Tailscale", "迅游", "UU加速", "雷神加速",
            "奇游", "biubiu", "海豚加速", "Surfshark", "ProtonVPN", "Hotspot Shield", "Psiphon", "Lantern" };

        public static string DescribeOtherVpns()
        {
            StringBuilder sb = new StringBuilder();
            // Installed other VPN / accelerator apps (registry, 64/32bit, both HKLM/HKCU)
            SortedSet<string> installed = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both hives and both registry views are scanned, since per-machine, per-user, 32-bit
            // and 64-bit installs register under different uninstall keys.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        // OpenBaseKey with an explicit view reaches the 64-bit or 32-bit branch
                        // whatever this process's bitness; a missing uninstall key moves on to the
                        // next view.
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive == Registry.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view))
                        using (RegistryKey uk = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            if (uk == null) continue;
                            foreach (string sub in uk.GetSubKeyNames())
                            {
                                try
                                {
                                    using (RegistryKey k = uk.OpenSubKey(sub))
                                    {
                                        string dn = k == null ? null : k.GetValue("DisplayName") as string;
                                        if (string.IsNullOrEmpty(dn)) continue;
                                        // A display name containing the excluded word is skipped
                                        // before the list is checked, even if it also contains a
                                        // listed name.
                                        if (dn.IndexOf("Titan", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                        // Matching is by case-insensitive substring, and the
                                        // sorted set drops the same name found in several hives or
                                        // views.
                                        if (OtherVpnNames.Any(n => dn.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                                            installed.Add(dn);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            // At most 15 names are shown, in the set's sorted order.
            sb.AppendLine("  installed other VPN / accelerator: " + (installed.Count == 0 ? "none of the known list" : string.Join(" · ", installed.Take(15))));

            // Other VPN / accelerator virtual adapters (clients may not be installed but running)
            List<string> vpnAdapters = new List<string>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    string label = ni.Name + " / " + ni.Description;
                    if (label.IndexOf("Titan", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // Adapters are matched on name plus description whatever their status, which
                    // is printed beside each one; at most 10 are listed.
                    if (OtherAdapterNames.Any(n => label.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                        vpnAdapters.Add(label + " [" + ni.OperationalStatus.ToString() + "]");
                }
            }
            catch { }
            sb.AppendLine("  virtual adapters of other VPNs: " + (vpnAdapters.Count == 0 ? "none" : string.Join(" · ", vpnAdapters.Take(10))));
            return sb.ToString();
        }

        static readonly string[] OtherAdapterNames = { "Meta", "Clash", "mihomo", "wintun", "WireGuard", "ZeroTier", "Tailscale", "LetsTAP", "Radmin" };

        // ---- Physical NIC (Wi-Fi/wired) / TAP contention / gateway ambiguity ---

        public static string DescribeNetworkHints()
        {
            StringBuilder sb = new StringBuilder();
            string ovpnDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxsaTix", "OpenVpn025");
            bool tapBusy = false, ambiguous = false;
            // Reads the current log and its .1 rollover; a file last written more than three days
            // ago is skipped, so old messages raise no warning.
            foreach (string f in new[] { Path.Combine(ovpnDir, "openvpn025.log"), Path.Combine(ovpnDir, "openvpn025.log.1") })
            {
                try
                {
                    if (!File.Exists(f)) continue;
                    if (DateTime.Now - File.GetLastWriteTime(f) > TimeSpan.FromDays(3)) continue;
                    // Sharing ReadWrite and Delete lets the log be read while another process
                    // still has it open for writing.
                    using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Each flag becomes true once any line in either file contains its
                            // phrase and never turns back.
                            if (line.IndexOf("adapters on this system are currently in use or disabled", StringComparison.OrdinalIgnoreCase) >= 0) tapBusy = true;
                            if (line.IndexOf("route gateway is ambiguous", StringComparison.OrdinalIgnoreCase) >= 0) ambiguous = true;
                        }
                    }
                }
                catch { }
            }
            sb.AppendLine("  OpenVPN log (3 days): TAP in use by another program: " + (tapBusy ? "YES" : "no") + " · route gateway ambiguous: " + (ambiguous ? "YES" : "no"));

            List<string> wiredwifi = new List<string>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters that are up and of an Ethernet or Wi-Fi type are kept, and
                    // those whose name or description contains one of the listed virtual, TAP or
                    // loopback words are dropped.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    NetworkInterfaceType t = ni.NetworkInterfaceType;
                    if (t != NetworkInterfaceType.Ethernet && t != NetworkInterfaceType.Wireless80211 && t != NetworkInterfaceType.GigabitEthernet) continue;
                    string id = ni.Description + " " + ni.Name;
                    if (id.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) >= 0 || id.IndexOf("VMware", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        id.IndexOf("Hyper-V", StringComparison.OrdinalIgnoreCase) >= 0 || id.IndexOf("TAP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        id.IndexOf("Loopback", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    var gws = ni.GetIPProperties().GatewayAddresses
                        .Where(g => g.Address != null && g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.ToString().StartsWith("0."))
                        .Select(g => g.Address.ToString()).ToList();
                    if (gws.Count > 0)
                        wiredwifi.Add((t == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "wired") + " " + ni.Name + " gw " + string.Join(",", gws));
                }
            }
            catch { }
            sb.AppendLine("  physical adapters with a default gateway: " + wiredwifi.Count + (wiredwifi.Count == 0 ? "" : " (" + string.Join(" · ", wiredwifi) + ")"));
            // Any two physical adapters with a gateway trigger this, for example wired plus Wi-Fi
            // or two wired ones.
            if (wiredwifi.Count >= 2) sb.AppendLine("  WARNING: wired and Wi-Fi are both connected — use only one.");
            if (tapBusy) sb.AppendLine("  WARNING: another program holds the TAP adapter — close other VPN programs.");
            return sb.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DotRas;

namespace Ikev2VPN.Common
{
    // Keeps the VPN entry in the Windows phonebook matched to the protocol it is dialed as.
    // A stale entry, or one an earlier dial of another protocol saved, can carry the VPN
    // strategy or the device of a different protocol than the one being dialed.
    public static class RasEntryGuard
    {
        /// <summary>
        /// Guards the fix history, which dial paths and the status report touch.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly List<string> _history = new List<string>();

        public static RasVpnStrategy StrategyFor(string protocol)
        {
            if ("PPTP".Equals(protocol)) return RasVpnStrategy.PptpOnly;
            if ("L2TP".Equals(protocol)) return RasVpnStrategy.L2tpOnly;
            if ("SSTP".Equals(protocol)) return RasVpnStrategy.SstpOnly;
            // Any other value, including null or a lower-case name, falls back to IKEv2; both
            // mappings here must keep the same fallback.
            return RasVpnStrategy.IkeV2Only;
        }

        // The part of the name Windows gives each protocol's builtin device.
        public static string DeviceTokenFor(string protocol)
        {
            // Matched case-insensitively as a substring of the device name in Check.
            if ("PPTP".Equals(protocol)) return "(PPTP)";
            if ("L2TP".Equals(protocol)) return "(L2TP)";
            if ("SSTP".Equals(protocol)) return "(SSTP)";
            return "(IKEv2)";
        }

        // Verify the entry we are about to dial against what the chosen protocol needs. When
        // it does not match, the entry is removed so it can be recreated with the right
        // settings, or - if it cannot be removed - fixed in place. If the device is missing on
        // this machine, the entry is left as is. Returns false when the entry was removed.
        public static bool Check(RasPhoneBook book, RasEntry entry, string protocol)
        {
            RasVpnStrategy wanted = StrategyFor(protocol);
            string token = DeviceTokenFor(protocol);

            string beforeStrategy = "?", beforeDevice = "?";
            bool okStrategy = false, okDevice = false;
            // Reading the entry's properties can throw; a failed read leaves the check false, so
            // the entry counts as mismatched.
            try { beforeStrategy = entry.VpnStrategy.ToString(); okStrategy = entry.VpnStrategy == wanted; } catch { }
            // An entry without a device reads "(none)", which never contains a token and so always
            // fails the device check.
            try { beforeDevice = (entry.Device == null ? "(none)" : entry.Device.Name ?? ""); okDevice = beforeDevice.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0; } catch { }

            if (okStrategy && okDevice) return true;

            string name = entry.Name;
            string line = string.Format("entry {0}: saved {1} / {2}, chosen {3}", name, beforeStrategy, beforeDevice, protocol);
            // A connection still up on this entry keeps it locked, and Remove would fail.
            HangUpOurs(name);
            RasDevice device = null;
            try { device = RasDevice.GetDeviceByName(token, RasDeviceType.Vpn); } catch { }
            // Without the protocol's device, a recreated entry could not be dialed either, so the
            // saved entry is kept.
            if (device == null)
            {
                Note(line + " -> device " + token + " not found, left as is");
                return true;
            }

            string removeErr;
            try
            {
                // Remove can report no error yet leave the entry, so Contains is checked
                // afterwards.
                book.Entries.Remove(name);
                if (book.Entries.Contains(name)) removeErr = "still there after remove";
                else { Note(line + " -> removed, recreated"); return false; }
            }
            catch (Exception ex) { removeErr = DiagExtras.Cut(ex.Message, 80); }

            // Could not remove (locked). The properties still take effect at the next dial.
            try
            {
                // The device and strategy are set together, so the entry is not saved
                // half-changed.
                entry.VpnStrategy = wanted;
                entry.Device = device;
                entry.Update();
                Note(line + " -> remove failed (" + removeErr + "), changed in place");
            }
            catch (Exception ex) { Note(line + " -> remove failed (" + removeErr + "), change failed (" + DiagExtras.Cut(ex.Message, 80) + ")"); }
            // True tells the caller to dial this entry as it stands; only a removal returns false.
            return true;
        }

        // An entry that is still dialed keeps the phonebook entry locked, so any active
        // connection of ours is hung up first.
        private static void HangUpOurs(string name)
        {
            try
            {
                foreach (RasConnection c in RasConnection.GetActiveConnections())
                {
                    string en = "";
                    try { en = c.EntryName ?? ""; } catch { }
                    // Entry names are compared without case, so a connection named in a different
                    // case is still hung up.
                    if (!string.Equals(en, name, StringComparison.OrdinalIgnoreCase)) continue;
                    try { c.HangUp(); } catch { }
                }
            }
            catch { }
        }

        // Removes our entry from both phonebooks. Returns what it did, for the log and the UI.
        public static string RemoveOurEntries(string reason)
        {
            var sb = new StringBuilder();
            string name = Global.APP_NAME;
            HangUpOurs(name);
            // The entry can sit in either phonebook; both are tried, and one failure does not stop
            // the other.
            foreach (RasPhoneBookType type in new[] { RasPhoneBookType.User, RasPhoneBookType.AllUsers })
            {
                try
                {
                    using (var book = new RasPhoneBook())
                    {
                        book.Open(RasPhoneBook.GetPhoneBookPath(type));
                        if (!book.Entries.Contains(name)) { sb.Append(type + ": none; "); continue; }
                        book.Entries.Remove(name);
                        sb.Append(type + (book.Entries.Contains(name) ? ": still there; " : ": removed; "));
                    }
                }
                catch (Exception ex) { sb.Append(type + ": failed " + DiagExtras.Cut(ex.Message, 80) + "; "); }
            }
            string line = reason + " remove entries: " + sb.ToString().Trim();
            Note(line);
            return line;
        }

        private static void Note(string line)
        {
            string stamped = DateTime.Now.ToString("MM-dd HH:mm:ss") + " " + line;
            // Keeps only the last ten fixes; older ones leave the report but stay in the
            // connection log.
            lock (_lock) { _history.Add(stamped); while (_history.Count > 10) _history.RemoveAt(0); }
            try { ConnectionMonitor.Log("ras " + line); } catch { }
        }

        // Status report: our entry in both phonebooks, checked against the chosen protocol,
        // and the fixes made this run.
        public static string Describe()
        {
            var sb = new StringBuilder();
            string mine = Global.APP_NAME;
            string chosen = "";
            try { chosen = Global.selectedProtocol ?? ""; } catch { }
            sb.AppendLine("  chosen protocol now: " + chosen);
            var books = new List<KeyValuePair<string, string>>();
            // These are the standard rasphone.pbk locations; each is skipped on its own if the
            // folder lookup throws.
            try { books.Add(new KeyValuePair<string, string>("AllUsers", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Network\Connections\Pbk\rasphone.pbk"))); } catch { }
            try { books.Add(new KeyValuePair<string, string>("User", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Network\Connections\Pbk\rasphone.pbk"))); } catch { }
            foreach (var book in books)
            {
                try
                {
                    if (!File.Exists(book.Value)) { sb.AppendLine("  " + book.Key + ": no phonebook"); continue; }
                    var found = ReadEntry(book.Value, mine);
                    if (found == null) { sb.AppendLine("  " + book.Key + ": no " + mine + " entry"); continue; }
                    string strategy, device, server;
                    found.TryGetValue("VpnStrategy", out strategy);
                    found.TryGetValue("Device", out device);
                    found.TryGetValue("PhoneNumber", out server);
                    string want = StrategyName(strategy);
                    string flag = "";
                    // Only the AllUsers entry is compared with the chosen protocol; the user entry
                    // is shown without a flag.
                    if (!string.IsNullOrEmpty(chosen) && book.Key == "AllUsers" && IsRasProtocol(chosen))
                    {
                        string up = chosen.ToUpperInvariant();
                        // expect is matched against the start of the readable name, e.g. "IKEv2
                        // only" starts with "IKEv2".
                        string expect = up == "SSTP" ? "SSTP" : up == "L2TP" ? "L2TP" : up == "PPTP" ? "PPTP" : "IKEv2";
                        if (!want.StartsWith(expect, StringComparison.OrdinalIgnoreCase)) flag = "  << MISMATCH with chosen " + chosen;
                    }
                    sb.AppendLine(string.Format("  {0}: {1} VpnStrategy={2} ({3}) Device={4} Server={5}{6}",
                        book.Key, mine, strategy ?? "?", want, device ?? "?", server ?? "?", flag));
                }
                catch (Exception ex) { sb.AppendLine("  " + book.Key + ": read error " + DiagExtras.Cut(ex.Message, 80)); }
            }
            string[] fixes;
            lock (_lock) fixes = _history.ToArray();
            sb.AppendLine("  fixed this run: " + (fixes.Length == 0 ? "none" : fixes.Length.ToString()));
            foreach (string h in fixes) sb.AppendLine("    " + h);
            return sb.ToString();
        }

        private static bool IsRasProtocol(string p)
        {
            string up = (p ?? "").ToUpperInvariant();
            return up == "IKEV2" || up == "SSTP" || up == "L2TP" || up == "PPTP";
        }

        private static string StrategyName(string v)
        {
            // The number the phonebook file stores for VpnStrategy; anything outside 0-8 shows
            // "?".
            switch ((v ?? "").Trim())
            {
                case "1": return "PPTP only";
                case "2": return "PPTP first";
                case "3": return "L2TP only";
                case "4": return "L2TP first";
                case "5": return "SSTP only";
                case "6": return "SSTP first";
                case "7": return "IKEv2 only";
                case "8": return "IKEv2 first";
                case "0": return "default";
                default: return "?";
            }
        }

        // Plain scan of the phonebook file for our section's settings.
        private static Dictionary<string, string> ReadEntry(string file, string name)
        {
            Dictionary<string, string> found = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The next section header ends ours, so keys from later entries are never
                    // picked up.
                    if (found != null) return found;
                    string section = line.Substring(1, line.Length - 2);
                    if (string.Equals(section, name, StringComparison.OrdinalIgnoreCase))
                        found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (found != null)
                {
                    var m = Regex.Match(line, @"^(VpnStrategy|Device|PhoneNumber)\s*=\s*(.*)$");
                    // The first value for a key wins; later duplicates in the same section are
                    // ignored.
                    if (m.Success && !found.ContainsKey(m.Groups[1].Value)) found[m.Groups[1].Value] = m.Groups[2].Value.Trim();
                }
            }
            // Null when no section of that name exists; a section at the end of the file is
            // returned here.
            return found;
        }
    }
}

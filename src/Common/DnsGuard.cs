/*
 * Coordinates DNS-related protection between processes of the same application install. A
 * machine-wide named mutex, taken through Lock or TryLock, serialises callers across sessions.
 * String values under an HKLM state key in the 64-bit view hold flags, saved originals, a
 * heartbeat and a last-repair note, and Get, Set, Delete, Names and Describe read and write them.
 * Process checks query WMI for the listed executables running from this install directory and
 * report an incomplete answer as unknown rather than absent. ApplySmartNameOff records the
 * original policy value before changing it, so RestoreSmartName can put it back after an
 * interrupted run.
 */
namespace Ikev2VPN.Common
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Management;
    using System.Net.NetworkInformation;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Threading.Tasks;

    public static class DnsGuard
    {
        /// <summary>
        /// The Global\ prefix makes the name visible in every session, so processes in session 0
        /// and in user sessions share one mutex.
        /// </summary>
        private const string MUTEX_NAME = "Global\\TitanVPN_DnsGuard";

        private const string STATE_KEY = @"SOFTWARE\TitanVPN\DnsGuard";

        private const string DNSCLIENT_POLICY = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient";

        /// <summary>
        /// The trailing backslash is needed because ReadNicNameServer appends the interface setting
        /// ID directly.
        /// </summary>
        private const string TCPIP_IFACES = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";

        public const string TITAN_WINTUN_INSTANCE = @"SWD\WINTUN\{9643915F-BC9F-AF9F-6009-7F6A9F0D12FD}";

        /// <summary>
        /// 排他制御用の mutex を取得する。
        /// IDisposable — using で抜ける時に自動的に解除する。
        /// </summary>
        public static IDisposable Lock(int timeoutMs, out bool acquired)
        {
            acquired = false;
            Mutex m = null;
            try
            {
                // Everyone may wait on and release the mutex (Synchronize and Modify), while
                // administrators and SYSTEM get full control, so a process under another account
                // can still open a mutex created by an elevated one.
                var sec = new MutexSecurity();
                sec.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow));
                sec.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    MutexRights.FullControl, AccessControlType.Allow));
                sec.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    MutexRights.FullControl, AccessControlType.Allow));
                bool created;
                // If a mutex with this name already exists, it is opened instead and the supplied
                // security is not applied.
                m = new Mutex(false, MUTEX_NAME, out created, sec);
            }
            catch
            {
                // When creation throws, the fallback opens the existing mutex and asks only for
                // the rights granted to everyone.
                try { m = Mutex.OpenExisting(MUTEX_NAME, MutexRights.Synchronize | MutexRights.Modify); }
                catch { m = null; }
            }
            // Lock never returns null, so callers must test acquired rather than the returned
            // handle.
            if (m == null) return NotHeld.Instance;
            try
            {
                acquired = m.WaitOne(timeoutMs);
            }
            catch (AbandonedMutexException) { acquired = true; }
            catch { acquired = false; }
            if (!acquired)
            {
                try { m.Dispose(); } catch { }
                return NotHeld.Instance;
            }
            return new Held(m);
        }

        /// <summary>
        /// Returns the held handle or null; a using block over a null value is legal in C# and
        /// disposes nothing.
        /// </summary>
        public static IDisposable TryLock(int timeoutMs)
        {
            bool got;
            var l = Lock(timeoutMs, out got);
            if (got) return l;
            l.Dispose();
            return null;
        }

        private static string InstallDir()
        {
            // Forces exactly one trailing backslash so FindOwn's prefix test cannot match a
            // sibling folder, e.g. C:\App\ does not match C:\App2\.
            try { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') + "\\"; }
            catch { return null; }
        }

        /// <summary>
        /// このアプリの install ディレクトリ以下で走っている <paramref name="exeNames"/> の
        /// プロセス ID リストを返す。検査に失敗した場合は null を返す。
        /// </summary>
        public static List<int> FindOwn(string[] exeNames, bool currentSessionOnly)
        {
            // Null means unknown: no install dir or names, any exception, the 10-second timeout,
            // or a matching process whose path cannot be read. An empty list means none are
            // running.
            string dir = InstallDir();
            if (string.IsNullOrEmpty(dir) || exeNames == null || exeNames.Length == 0) return null;
            try
            {
                var task = Task.Run(() =>
                {
                    var ids = new List<int>();
                    bool inconclusive = false;
                    int sid = Process.GetCurrentProcess().SessionId;
                    // Single quotes are stripped to keep each WQL literal well formed;
                    // {"a.exe","b.exe"} gives Name='a.exe' OR Name='b.exe'.
                    string clause = string.Join(" OR ", exeNames.Select(n => "Name='" + n.Replace("'", "") + "'"));
                    using (var mos = new ManagementObjectSearcher(
                        "SELECT ProcessId, SessionId, ExecutablePath FROM Win32_Process WHERE " + clause))
                    {
                        foreach (ManagementObject mo in mos.Get())
                        {
                            string path = mo["ExecutablePath"] as string;
                            // A process with an unreadable path can be neither counted nor
                            // excluded, so the whole answer becomes unknown rather than a possibly
                            // short list.
                            if (string.IsNullOrEmpty(path)) { inconclusive = true; continue; }
                            if (!path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
                            if (currentSessionOnly)
                            {
                                // A missing SessionId maps to -1, which matches no real session,
                                // so that process is skipped.
                                if (Convert.ToInt32(mo["SessionId"] ?? -1) != sid) continue;
                            }
                            ids.Add(Convert.ToInt32(mo["ProcessId"]));
                        }
                    }
                    return inconclusive ? null : ids;
                });
                // The query runs on a worker task so the caller waits at most 10 seconds; the task
                // is not cancelled and may keep running after the timeout.
                if (!task.Wait(10000)) return null;
                return task.Result;
            }
            catch { return null; }
        }

        public static readonly string[] ENGINE_EXES = { "sing-box.exe", "sing-box-win7.exe", "v2ray.exe", "xray.exe" };
        public static readonly string[] OPENVPN_EXES = { "openvpn.exe", "openvpn32.exe" };

        public enum EngineState { None, Running, Unknown }

        public static EngineState GetEngineState()
        {
            // A stored value of "1" forces Unknown, which lets the unknown path be exercised
            // without touching processes.
            if (Get("TestForceEngineUnknown") == "1") return EngineState.Unknown;
            var own = FindOwn(ENGINE_EXES, false);
            if (own == null) return EngineState.Unknown;
            return own.Count > 0 ? EngineState.Running : EngineState.None;
        }

        /// <summary>
        /// sing-box/v2ray、OpenVPN のプロセス、または VPN アダプターの状態からトンネルの有無を判定する。
        /// 返却値 null = 判定不能。
        /// </summary>
        public static bool? IsTunnelAlive(string rasEntryName)
        {
            // Checks run in order: engine processes, then OPENVPN_EXES processes, then an Up
            // adapter whose name equals rasEntryName ignoring case. An inconclusive step returns
            // null at once instead of falling through to later checks.
            var st = GetEngineState();
            if (st == EngineState.Unknown) return null;
            if (st == EngineState.Running) return true;  // sing-box/v2ray プロセス存在 → tunnel alive

            var ovpn = FindOwn(OPENVPN_EXES, false);
            if (ovpn == null) return null;
            if (ovpn.Count > 0) return true;    // OpenVPN プロセス存在 = tunnel alive

            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (string.Equals(ni.Name, rasEntryName, StringComparison.OrdinalIgnoreCase)
                        && ni.OperationalStatus == OperationalStatus.Up)
                        return true;
                }
            }
            catch { return null; }
            return false;
        }

        /// <summary>
        /// Unknown counts as running, so callers assume a process may exist when the check fails.
        /// </summary>
        public static bool AnyOwnRunning(string[] exeNames)
        {
            var ids = FindOwn(exeNames, false);
            return ids == null || ids.Count > 0;
        }

        /// <summary>
        /// Returns false only when the process list is unknown; kill failures for single processes
        /// are ignored and still give true. The current process is skipped, and each kill waits up
        /// to waitMs, so the total wait grows with the number of matches.
        /// </summary>
        public static bool KillOwn(string[] exeNames, int waitMs)
        {
            var ids = FindOwn(exeNames, false);
            if (ids == null) return false;
            int self = Process.GetCurrentProcess().Id;
            foreach (var id in ids)
            {
                if (id == self) continue;
                try
                {
                    using (var p = Process.GetProcessById(id))
                    {
                        p.Kill();
                        p.WaitForExit(waitMs);
                    }
                }
                catch { }
            }
            return true;
        }

        /// <summary>
        /// The caller owns and disposes the returned base key.
        /// </summary>
        private static RegistryKey Hklm()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        /// <summary>
        /// Null for a missing key, a missing value, a non-string value or any error.
        /// </summary>
        public static string Get(string name)
        {
            try
            {
                using (var hklm = Hklm())
                using (var k = hklm.OpenSubKey(STATE_KEY, false))
                    return k == null ? null : k.GetValue(name) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// 値を書き込み、読み戻して一致した場合に true を返す。
        /// </summary>
        public static bool Set(string name, string value)
        {
            try
            {
                using (var hklm = Hklm())
                using (var k = hklm.CreateSubKey(STATE_KEY))
                {
                    if (k == null) return false;
                    // Null is stored as an empty string, and the read-back compares against the
                    // same substitute, so Set(name, null) succeeds only if Get returns "".
                    k.SetValue(name, value ?? "", RegistryValueKind.String);
                }
                return Get(name) == (value ?? "");
            }
            catch { return false; }
        }

        public static void Delete(string name)
        {
            try
            {
                using (var hklm = Hklm())
                using (var k = hklm.OpenSubKey(STATE_KEY, true))
                    if (k != null) k.DeleteValue(name, false);
            }
            catch { }
        }

        public static string[] Names()
        {
            try
            {
                using (var hklm = Hklm())
                using (var k = hklm.OpenSubKey(STATE_KEY, false))
                    return k == null ? new string[0] : k.GetValueNames();
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Null means unknown (no ID, no interface key or an error). An empty string means the key
        /// exists but lists no static name servers.
        /// </summary>
        public static string ReadNicNameServer(string settingId)
        {
            try
            {
                if (string.IsNullOrEmpty(settingId)) return null;
                using (var hklm = Hklm())
                using (var k = hklm.OpenSubKey(TCPIP_IFACES + settingId, false))
                {
                    if (k == null) return null;
                    return NormalizeList(k.GetValue("NameServer") as string);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Accepts commas, spaces or semicolons as separators and joins with commas; "a b;c"
        /// becomes "a,b,c", and blank input gives "".
        /// </summary>
        public static string NormalizeList(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            return string.Join(",", s.Split(new[] { ',', ' ', ';' },
                StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
        }

        public static void ApplySmartNameOff()
        {
            try
            {
                using (var hklm = Hklm())
                using (var k = hklm.CreateSubKey(DNSCLIENT_POLICY))
                {
                    if (k == null) return;
                    // The original is captured only on the first apply; while SmartNameSet is "1",
                    // later calls only reassert the value, so the saved original is never replaced
                    // by the forced 1.
                    if (Get("SmartNameSet") != "1")
                    {
                        // 先に記録してから操作する。途中で止まっても後で復元可能にしている。
                        var orig = k.GetValue("DisableSmartNameResolution");
                        // A missing value is saved as the word absent so restore can tell deletion
                        // apart from an explicit original. If either record cannot be saved, the
                        // policy is left untouched.
                        if (!Set("SmartNameOrig", orig == null ? "absent" : Convert.ToString(orig)))
                            return;
                        if (!Set("SmartNameSet", "1")) return;
                    }
                    k.SetValue("DisableSmartNameResolution", 1, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        public static void RestoreSmartName()
        {
            try
            {
                // Does nothing unless ApplySmartNameOff recorded that it changed the value.
                if (Get("SmartNameSet") != "1") return;
                string orig = Get("SmartNameOrig");
                using (var hklm = Hklm())
                using (var k = hklm.OpenSubKey(DNSCLIENT_POLICY, true))
                {
                    if (k != null)
                    {
                        var cur = k.GetValue("DisableSmartNameResolution");
                        // The value is restored only if it still reads 1; a change made by
                        // something else since then is kept, but the records are cleared either
                        // way.
                        if (cur is int && (int)cur == 1)
                        {
                            if (string.IsNullOrEmpty(orig) || orig == "absent")
                            {
                                k.DeleteValue("DisableSmartNameResolution", false);
                            }
                            else
                            {
                                int v;
                                // An unparsable saved original leaves the current value in place.
                                if (int.TryParse(orig, out v))
                                    k.SetValue("DisableSmartNameResolution", v, RegistryValueKind.DWord);
                            }
                        }
                    }
                }
                // Cleared even when the policy key no longer exists, so a later apply captures a
                // fresh original.
                Delete("SmartNameSet");
                Delete("SmartNameOrig");
            }
            catch { }
        }

        public static void Beat()
        {
            // Stored as UTC ticks in decimal; IsAppAlive checks its age and Describe shows it as
            // local time.
            Set("AppHeartbeat", DateTime.UtcNow.Ticks.ToString());
        }

        public static void ClearBeat()
        {
            Delete("AppHeartbeat");
            Delete("AppConnected");
        }

        public static void SetAppConnected(bool connected)
        {
            Set("AppConnected", connected ? "1" : "0");
        }

        /// <summary>
        /// 他のアプリのプロセスが存在し、ハートビートが 3 分以内なら true。
        /// 判定できない場合も true。
        /// </summary>
        public static bool IsAppAlive()
        {
            bool anyOther = false;
            long ticks;
            try
            {
                int self = Process.GetCurrentProcess().Id;
                foreach (var p in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
                {
                    try
                    {
                        // Session 0 processes do not count as another instance; a process whose
                        // session cannot be read does count, which leans toward alive.
                        if (p.Id != self && p.SessionId != 0) anyOther = true;
                    }
                    catch { anyOther = true; }
                }
            }
            catch { return true; }
            // With no other instance the result is false, even when the heartbeat is fresh.
            if (!anyOther) return false;
            if (!long.TryParse(Get("AppHeartbeat"), out ticks)) return true;
            try
            {
                // A heartbeat written 2 minutes ago gives true and one from 4 minutes ago gives
                // false; ticks outside the DateTime range throw and give true.
                return (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalMinutes < 3;
            }
            catch { return true; }
        }

        public static void RecordHeal(int code, string detail)
        {
            // Overwrites the previous entry with local time, the code and the trimmed detail as
            // one string.
            Set("LastHeal", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + " code=" + code + " " + (detail ?? "").Trim());
        }

        /// <summary>
        /// Lists every state value sorted by name, one per line with a two-space indent; only
        /// AppHeartbeat is converted from ticks to local time, and an unparsable one is shown raw.
        /// </summary>
        public static string Describe()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var n in Names().OrderBy(n => n))
            {
                string v = Get(n) ?? "";
                if (n == "AppHeartbeat")
                {
                    long ticks;
                    if (long.TryParse(v, out ticks))
                    {
                        try
                        {
                            var t = new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
                            v = t.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        catch { }
                    }
                }
                sb.AppendLine("  " + n + " = " + v);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Owns an acquired mutex; Dispose releases and closes it once, and later calls do nothing.
        /// ReleaseMutex throws on a thread that does not own the mutex, and that exception is
        /// swallowed here.
        /// </summary>
        private sealed class Held : IDisposable
        {
            private Mutex _m;
            public Held(Mutex m) { _m = m; }
            public void Dispose()
            {
                if (_m == null) return;
                try { _m.ReleaseMutex(); } catch { }
                try { _m.Dispose(); } catch { }
                _m = null;
            }
        }

        /// <summary>
        /// Shared no-op handle returned whenever the lock was not obtained, so callers can dispose
        /// it unconditionally.
        /// </summary>
        private sealed class NotHeld : IDisposable
        {
            public static readonly NotHeld Instance = new NotHeld();
            public void Dispose() { }
        }
    }
}

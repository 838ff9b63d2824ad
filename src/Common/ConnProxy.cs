/*
 * Reads and rewrites the current user's WinINet per-connection proxy settings, and turns off proxy
 * or PAC settings that have gone stale. Clean walks every entry from ConnectionNames and reads
 * each one through Query. It calls SetDirect on the app's own entry unconditionally. It calls
 * SetDirect on any other entry only when every enabled proxy or PAC address is a loopback address
 * whose port, parsed by LocalPorts, has no TCP listener in ListeningPorts. Describe produces a
 * read-only summary with the same local-port marks, and shows the last run and change that Clean
 * stores under a current-user registry key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Ikev2VPN.Common
{
    public static class ConnProxy
    {
        /// <summary>
        /// Name of the app's own connection entry. Clean switches it to direct without the loopback
        /// check, and ConnectionNames always lists it.
        /// </summary>
        public const string OUR_ENTRY = "IxsaTix";

        /// <summary>
        /// Registry key whose value names are the connection entries. Only the names are read from
        /// it; the settings themselves go through WinINet.
        /// </summary>
        const string CONN_KEY =
            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";

        /// <summary>
        /// Option codes for InternetQueryOption and InternetSetOption. The per-connection code
        /// passes an INTERNET_PER_CONN_OPTION_LIST buffer. The settings-changed and refresh codes
        /// take no buffer and make WinINet reload its settings.
        /// </summary>
        const int INTERNET_OPTION_PER_CONNECTION_OPTION = 75;
        const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        const int INTERNET_OPTION_REFRESH = 37;

        /// <summary>
        /// Identifiers placed in each INTERNET_PER_CONN_OPTION. The PROXY_TYPE_* values are bits of
        /// the flags option's value and can be combined.
        /// </summary>
        const int INTERNET_PER_CONN_FLAGS = 1;
        const int INTERNET_PER_CONN_PROXY_SERVER = 2;
        const int INTERNET_PER_CONN_PROXY_BYPASS = 3;
        const int INTERNET_PER_CONN_AUTOCONFIG_URL = 4;
        const int PROXY_TYPE_DIRECT = 0x00000001;
        const int PROXY_TYPE_PROXY = 0x00000002;
        const int PROXY_TYPE_AUTO_PROXY_URL = 0x00000004;
        const int PROXY_TYPE_AUTO_DETECT = 0x00000008;

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool InternetQueryOption(IntPtr hInternet, int dwOption,
            IntPtr lpBuffer, ref int lpdwBufferLength);

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool InternetSetOption(IntPtr hInternet, int dwOption,
            IntPtr lpBuffer, int dwBufferLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GlobalFree(IntPtr hMem);

        private static List<int> LocalPorts(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var ports = new List<int>();
            foreach (Match m in LocalRx.Matches(s))
            {
                int p = 80;                                  // 포트 생략 = 80
                if (m.Groups[1].Success) int.TryParse(m.Groups[1].Value, out p);
                ports.Add(p);
            }
            return ports.Count > 0 ? ports : null;
        }
        /// <summary>
        /// Returns the set of ports with an active TCP listener. Any failure yields an empty set,
        /// and every local proxy port then counts as having no listener.
        /// </summary>
        private static HashSet<int> ListeningPorts()
        {
            var set = new HashSet<int>();
            try
            {
                var props = IPGlobalProperties.GetIPGlobalProperties();
                foreach (var ep in props.GetActiveTcpListeners()) set.Add(ep.Port);
            }
            catch { }
            return set;
        }

        /// <summary>
        /// Snapshot of one connection entry as read by Query. Bypass is never filled, because Query
        /// does not request it.
        /// </summary>
        public class Setting
        {
            public string Name;                             // null = DefaultConnectionSettings(모든 연결의 기본값)
            public int    Flags;
            public string Server;
            public string Bypass;
            public string AutoUrl;
            /// <summary>
            /// ProxyOn and PacOn each test a single bit of Flags, so both can be true at once; the
            /// direct bit is not looked at.
            /// </summary>
            public bool   ProxyOn { get { return (Flags & PROXY_TYPE_PROXY) != 0; } }
            public bool   PacOn   { get { return (Flags & PROXY_TYPE_AUTO_PROXY_URL) != 0; } }
            public override string ToString()
            {
                return (Name ?? "(기본 LAN)") + " flags=" + Flags +
                    (ProxyOn ? " 프록시ON " : " 프록시off ") + Server +
                    (PacOn ? " PAC-ON " : " PAC-off ") + AutoUrl;
            }
        }
        /// <summary>
        /// Reads the flags, proxy server and PAC URL of one entry (null means the default LAN
        /// settings) by passing a three-slot option array to InternetQueryOption with no session
        /// handle. Returns null if the call fails or any marshalling throws. All unmanaged buffers
        /// are freed in finally whatever the outcome.
        /// </summary>
        public static Setting Query(string conn)
        {
            var st = new Setting { Name = conn };
            const int n = 3;
            // Marshalled size of one option, used as the stride of the native array: slot i lives
            // at options + i * optSize.
            int optSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION));
            IntPtr options = Marshal.AllocCoTaskMem(optSize * n);
            IntPtr nameP = conn == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(conn);
            IntPtr listP = IntPtr.Zero;
            try
            {
                // The order of this array decides which slot is read back as flags, server or PAC
                // URL below.
                var want = new[] { INTERNET_PER_CONN_FLAGS, INTERNET_PER_CONN_PROXY_SERVER,INTERNET_PER_CONN_AUTOCONFIG_URL };
                for (int i = 0; i < n; i++)
                {
                    var o = new INTERNET_PER_CONN_OPTION { dwOption = want[i] };
                    Marshal.StructureToPtr(o, options + i * optSize, false);
                }
                var list = new INTERNET_PER_CONN_OPTION_LIST
                {
                    dwSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION_LIST)),
                    pszConnection = nameP,
                    dwOptionCount = n,
                    dwOptionError = 0,
                    pOptions = options
                };
                int size = list.dwSize;
                listP = Marshal.AllocCoTaskMem(size);
                Marshal.StructureToPtr(list, listP, false);
                if (!InternetQueryOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, listP, ref size))
                    return null;
                // WinINet writes its results into the same option slots the requests were placed
                // in, so the values are read back from options.
                for (int i = 0; i < n; i++)
                {
                    var o = (INTERNET_PER_CONN_OPTION)Marshal.PtrToStructure(
                        options + i * optSize, typeof(INTERNET_PER_CONN_OPTION));
                    if (want[i] == INTERNET_PER_CONN_FLAGS)
                    {
                        st.Flags = o.Value.dwValue;
                    }
                    else
                    {
                        // String values are allocated by WinINet and released with GlobalFree once
                        // copied into a managed string. A zero pointer means the option is unset,
                        // and the field stays null.
                        string s = o.Value.pszValue == IntPtr.Zero
                            ? null : Marshal.PtrToStringUni(o.Value.pszValue);
                        if (o.Value.pszValue != IntPtr.Zero) GlobalFree(o.Value.pszValue);
                        if (want[i] == INTERNET_PER_CONN_PROXY_SERVER) st.Server = s;
                        else st.AutoUrl = s;
                    }
                }
                return st;
            }
            catch { return null; }
            finally
            {
                if (listP != IntPtr.Zero) Marshal.FreeCoTaskMem(listP);
                Marshal.FreeCoTaskMem(options);
                if (nameP != IntPtr.Zero) Marshal.FreeHGlobal(nameP);
            }
        }

        // ── 방향 전환: 프록시/PAC 을 끄고 직접 연결. LAN 자동감지는 보존한다.
        private static bool SetDirect(string conn, int oldFlags)
        {
            // Sets the direct flag, keeps only the auto-detect bit of the old flags, and blanks
            // the proxy server and PAC URL with empty strings. Example: old flags 0x0B (direct,
            // proxy, auto-detect) become 0x09, and 0x06 becomes 0x01. Returns the
            // InternetSetOption result, or false if marshalling throws.
            int flags = PROXY_TYPE_DIRECT | (oldFlags & PROXY_TYPE_AUTO_DETECT);
            const int n = 3;
            int optSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION));
            IntPtr options = Marshal.AllocCoTaskMem(optSize * n);
            IntPtr nameP = conn == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(conn);
            // One empty native string serves both the server slot and the PAC slot, and it is
            // freed once in finally after the call has returned.
            IntPtr empty = Marshal.StringToHGlobalUni("");
            IntPtr listP = IntPtr.Zero;
            try
            {
                var o1 = new INTERNET_PER_CONN_OPTION { dwOption = INTERNET_PER_CONN_FLAGS };
                o1.Value.dwValue = flags;
                var o2 = new INTERNET_PER_CONN_OPTION { dwOption = INTERNET_PER_CONN_PROXY_SERVER };
                o2.Value.pszValue = empty;
                var o3 = new INTERNET_PER_CONN_OPTION { dwOption = INTERNET_PER_CONN_AUTOCONFIG_URL };
                o3.Value.pszValue = empty;
                Marshal.StructureToPtr(o1, options + 0 * optSize, false);
                Marshal.StructureToPtr(o2, options + 1 * optSize, false);
                Marshal.StructureToPtr(o3, options + 2 * optSize, false);

                var list = new INTERNET_PER_CONN_OPTION_LIST
                {
                    dwSize = Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION_LIST)),
                    pszConnection = nameP,
                    dwOptionCount = n,
                    dwOptionError = 0,
                    pOptions = options
                };
                listP = Marshal.AllocCoTaskMem(list.dwSize);
                Marshal.StructureToPtr(list, listP, false);
                return InternetSetOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, listP, list.dwSize);
            }
            catch { return false; }
            finally
            {
                if (listP != IntPtr.Zero) Marshal.FreeCoTaskMem(listP);
                Marshal.FreeCoTaskMem(options);
                if (nameP != IntPtr.Zero) Marshal.FreeHGlobal(nameP);
                Marshal.FreeHGlobal(empty);
            }
        }

        /// <summary>
        /// Turns off stale proxy or PAC settings on each connection entry and returns a multi-line
        /// report; reason is stored with the timestamps. The default LAN settings are not touched
        /// because ConnectionNames leaves them out. Listener ports are read once before the loop,
        /// so every entry is judged against the same snapshot.
        /// </summary>
        public static string Clean(string reason)
        {
            var detail = new StringBuilder();
            bool changed = false;
            var listening = ListeningPorts();
            foreach (var name in ConnectionNames())
            {
                var st = Query(name);
                if (st == null) continue;
                if (!st.ProxyOn && !st.PacOn) continue;      // 이미 꺼져 있으면 손대지 않는다

                // The app's own entry is always switched to direct, whether or not its proxy is
                // local.
                bool ours = name.Equals(OUR_ENTRY, StringComparison.OrdinalIgnoreCase);
                string why = null;
                if (ours)
                {
                    why = "우리 연결 항목";
                }
                else
                {
                    var ports = new List<int>();
                    var pp = st.ProxyOn ? LocalPorts(st.Server) : null;
                    var pl = st.PacOn   ? LocalPorts(st.AutoUrl) : null;
                    // If any enabled setting names a non-loopback host, the entry is left alone
                    // even when the other setting is local, for example a remote proxy paired with
                    // a localhost PAC URL.
                    if ((st.ProxyOn && pp == null) || (st.PacOn && pl == null))
                    {
                        detail.AppendLine("  연결별 프록시 그대로(로컬 아님): " + st);
                        continue;
                    }
                    if (pp != null) ports.AddRange(pp);
                    if (pl != null) ports.AddRange(pl);
                    // One listening port is enough to keep the whole entry; it is switched off
                    // only when no proxy or PAC port has a listener. Example: ports [8080, 80]
                    // with only 80 listening keep the entry.
                    var alive = ports.Any(listening.Contains);
                    if (alive)
                    {
                        detail.AppendLine("  연결별 프록시 그대로(로컬 프록시가 살아 있음): " + st);
                        continue;
                    }
                    why = "로컬 주소인데 듣는 프로그램 없음(포트 " + string.Join(",", ports.Distinct()) + ")";
                }
                // The old flags are passed so that SetDirect can keep auto-detect. A failed write
                // is reported but does not set changed.
                bool ok = SetDirect(name, st.Flags);
                changed |= ok;
                detail.AppendLine("  연결별 프록시 " + (ok ? "끔" : "끄기 실패") + " [" + why + "]: " + st);
            }
            // Settings-changed and then refresh are sent once, after all entries, and only if at
            // least one write succeeded, so that running programs pick up the new settings.
            if (changed)
            {
                try
                {
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
                }
                catch { }
            }
            // Detail is empty only when no entry that could be queried had proxy or PAC on, since
            // every other path appends a line.
            string report = detail.Length == 0
                ? "  연결별 프록시: 켜진 것 없음" : detail.ToString().TrimEnd();
            try
            {
                // LastRun is written on every call. LastChange keeps the report of the last call
                // that actually changed something, with a newline between the timestamp and the
                // report, which Describe flattens.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\IxsaTix\ConnProxy"))
                {
                    if (key != null)
                    {
                        key.SetValue("LastRun", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + reason);
                        if (changed)
                            key.SetValue("LastChange", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + reason
                                + "\n" + report);
                    }
                }
            }
            catch { }
            return report;
        }

        /// <summary>
        /// Builds a readable status in this order: the default LAN settings, each entry with proxy
        /// or PAC on, a count of entries with both off, and the last run and change stored by
        /// Clean. Any exception ends the text with an error line instead of propagating.
        /// </summary>
        public static string Describe()
        {
            var sb = new StringBuilder();
            try
            {
                var listening = ListeningPorts();
                // Marks an entry by its loopback ports. It reads "not local" when proxy or PAC is
                // on but neither names a loopback host, "listening" when any port has a listener,
                // and otherwise "dead" with the distinct ports. Unlike Clean, an entry with one
                // local and one remote setting is marked by its local ports alone.
                Func<Setting, string> mark = st => {
                    var ps = new List<int>();
                    var pp = st.ProxyOn ? LocalPorts(st.Server) : null;
                    var pl = st.PacOn ? LocalPorts(st.AutoUrl) : null;
                    if (pp != null) ps.AddRange(pp);
                    if (pl != null) ps.AddRange(pl);
                    if (ps.Count == 0) return (st.ProxyOn || st.PacOn) ? " [로컬 아님]" : "";
                    return ps.Any(listening.Contains)
                        ? " [로컬 포트 듣는 중]"
                        : " [로컬 포트 죽음 " + string.Join(",", ps.Distinct()) + "]";
                };
                var d = Query(null);
                if (d != null) sb.AppendLine("  " + d + mark(d));
                // Counts entries read successfully with both proxy and PAC off; entries that Query
                // could not read are not counted.
                int off = 0;
                foreach (var name in ConnectionNames())
                {
                    var st = Query(name);
                    if (st == null) continue;
                    if (st.ProxyOn || st.PacOn) sb.AppendLine("  " + st + mark(st));
                    else off++;
                }
                sb.AppendLine("  프록시 꺼진 연결 항목: " + off + "개");
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\IxsaTix\ConnProxy"))
                {
                    if (key != null)
                        sb.AppendLine("  마지막 정리: " + (key.GetValue("LastRun") as string)
                            + " / 마지막 변경: " + (key.GetValue("LastChange") as string ?? "-")
                                .Replace("\n", " | "));
                }
            }
            catch (Exception ex) { sb.AppendLine("  오류: " + ex.Message); }
            return sb.ToString();
        }

        /// <summary>
        /// The loopback host must start the string or follow '=', ';', whitespace or '/'. It must
        /// not be followed by a word character, dot or hyphen, so "localhost.example.com" does not
        /// match. Group 1 is the optional port.
        /// </summary>
        static readonly Regex LocalRx = new Regex(
            @"(?:^|[=;\s/])(?:127\.\d+\.\d+\.\d+|localhost|\[?::1\]?)(?![\w.-])(?::(\d{1,5}))?",
            RegexOptions.IgnoreCase);

        // Windows 연결 항목 이름들, "DefaultConnectionSettings" 제외.
        public static List<string> ConnectionNames()
        {
            // SavedLegacySettings is also skipped, and every other non-empty value name is taken
            // as an entry. A missing or unreadable key yields only the app's own entry.
            var list = new List<string>();
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(CONN_KEY, false))
                {
                    if (key != null)
                    {
                        foreach (var n in key.GetValueNames())
                            if (!string.IsNullOrEmpty(n) && !n.Equals("DefaultConnectionSettings",
                                    StringComparison.OrdinalIgnoreCase)
                                && !n.Equals("SavedLegacySettings", StringComparison.OrdinalIgnoreCase))
                                list.Add(n);
                    }
                }
            }
            catch { }
            // 우리 연결 항목이 아직 없으면 그 이름도 포함한다.
            if (!list.Any(n => n.Equals(OUR_ENTRY, StringComparison.OrdinalIgnoreCase)))
                list.Add(OUR_ENTRY);
            return list;
        }

        /// <summary>
        /// Native list passed to WinINet. dwSize must hold the marshalled size of this struct, and
        /// pOptions points at dwOptionCount contiguous INTERNET_PER_CONN_OPTION slots.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct INTERNET_PER_CONN_OPTION_LIST
        {
            public int dwSize;
            public IntPtr pszConnection;
            public int dwOptionCount;
            public int dwOptionError;
            public IntPtr pOptions;
        }
        /// <summary>
        /// Uses the default sequential layout. On 64-bit the pointer-wide union after dwOption is
        /// padded, so the array stride is taken from Marshal.SizeOf.
        /// </summary>
        struct INTERNET_PER_CONN_OPTION
        {
            public int dwOption;
            public OptionValue Value;
        }
        /// <summary>
        /// Union whose three fields overlay offset 0, so it is as wide as its largest member; only
        /// the field that matches dwOption is meaningful.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct OptionValue
        {
            [FieldOffset(0)] public int dwValue;
            [FieldOffset(0)] public IntPtr pszValue;
            [FieldOffset(0)] public System.Runtime.InteropServices.ComTypes.FILETIME ftValue;
        }
    }
}

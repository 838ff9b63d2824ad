/*
 * Watches for VPN connection changes and turns every trigger into one auto-reset event. RAS
 * connect and disconnect notices, network address changes, Poke calls and OpenVPN state changes
 * all set that event, and a thread-pool wait also fires every five seconds when nothing sets it.
 * Each wake raises Tick, and the query methods let a subscriber read the RAS entry, the TAP
 * adapter and the OpenVPN state. The output lines of an OpenVPN child process started here are
 * parsed into OvpnState. Only the process held in _ovpn may change that state, so ForgetOpenVpn
 * detaches the previous one. Messages go to a small in-memory log that RecentLog returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DotRas;
using Microsoft.Win32.SafeHandles;

namespace Ikev2VPN.Common
{
    public static class ConnectionMonitor
    {
        const int RASCN_Connection = 0x00000001;
        const int RASCN_Disconnection = 0x00000002;

        [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
        static extern int RasConnectionNotification(IntPtr hrasconn, SafeWaitHandle hEvent, int dwFlags);

        /// <summary>
        /// Shared wake-up event, created once by Start. Its non-null value also marks the monitor
        /// as started, and Poke does nothing before that.
        /// </summary>
        static AutoResetEvent _signal;
        static RegisteredWaitHandle _wait;
        /// <summary>
        /// Holds 1 while a Tick is running. Fire swaps it with Interlocked, so overlapping wakes
        /// are skipped instead of running Tick twice at once.
        /// </summary>
        static int _busy;
        /// <summary>
        /// The only OpenVPN process whose output and exit may change the state; events from any
        /// other process are compared against it and dropped.
        /// </summary>
        static Process _ovpn;

        public static event Action Tick;

        public static void Start()
        {
            if (_signal != null) return;
            _signal = new AutoResetEvent(false);
            try
            {
                // A handle of -1 asks RAS to signal for every connection, not just one. A return
                // of 0 is success; otherwise the code is logged and the monitor still runs on the
                // timer.
                int r = RasConnectionNotification(new IntPtr(-1), _signal.SafeWaitHandle, RASCN_Connection | RASCN_Disconnection);
                Log("ras notification " + (r == 0 ? "on" : "failed " + r));
            }
            catch (Exception ex)
            {
                Log("ras notification unavailable: " + ex.GetType().Name);
            }

            try
            {
                NetworkChange.NetworkAddressChanged += (s, e) => Poke();
            }
            catch { }

            // With a 5000 ms timeout and executeOnlyOnce false, Fire runs each time the event is
            // set and also every five seconds, so state is re-checked even when no notification
            // arrives.
            _wait = ThreadPool.RegisterWaitForSingleObject(_signal, (st, timedOut) => Fire(), null, 5000, false);
        }

        public static void Poke()
        {
            try { if (_signal != null) _signal.Set(); } catch { }
        }

        public static void PokeLater(int ms)
        {
            // The delay runs on a timer, so the caller is not blocked and the poke comes ms
            // milliseconds later.
            try { Task.Delay(ms).ContinueWith(t => Poke()); } catch { }
        }

        static void Fire()
        {
            // If a Tick is still running, this wake is dropped rather than queued; the next poke
            // or the five-second timeout runs Tick again.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                var cb = Tick;
                if (cb != null) cb();
            }
            catch (Exception ex)
            {
                Log("tick error " + ex.GetType().Name);
            }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }

        /// <summary>
        /// Returns null when active connections cannot be listed, and false when no connection has
        /// the entry name (ignoring case). A listed connection whose status cannot be read still
        /// counts as connected.
        /// </summary>
        public static bool? IsRasConnected(string entryName)
        {
            try
            {
                foreach (var c in RasConnection.GetActiveConnections())
                {
                    if (string.Equals(c.EntryName, entryName, StringComparison.OrdinalIgnoreCase))
                    {
                        try { return c.GetConnectionStatus().ConnectionState == RasConnectionState.Connected; }
                        catch { return true; }
                    }
                }
                return false;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only when some adapter is up, has "TAP-Windows" in its description and holds an
        /// IPv4 unicast address; any failure while listing adapters yields false.
        /// </summary>
        public static bool IsTapUp()
        {
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    string desc = ni.Description ?? "";
                    if (desc.IndexOf("TAP-Windows", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var props = ni.GetIPProperties();
                    foreach (var a in props.UnicastAddresses)
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork) return true;
                }
            }
            catch { }
            return false;
        }

        public enum OvpnState
        {
            None,
            Connecting,
            Connected,
            Reconnecting,
            Exited
        }

        /// <summary>
        /// Volatile, so Tick handlers on thread-pool threads see the writes made by the process
        /// output threads.
        /// </summary>
        static volatile OvpnState _ovpnState = OvpnState.None;
        static DateTime _ovpnStateAt = DateTime.MinValue;

        public static OvpnState OpenVpnState { get { return _ovpnState; } }
        /// <summary>
        /// Before any state is set the timestamp is DateTime.MinValue, so the age is then very
        /// large.
        /// </summary>
        public static TimeSpan OpenVpnStateAge { get { return DateTime.UtcNow - _ovpnStateAt; } }

        public static Process StartOpenVpn(string fileName, string arguments)
        {
            var p = new Process();
            p.StartInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            p.EnableRaisingEvents = true;
            p.OutputDataReceived += (s, e) => OnOvpnLine(p, e.Data);
            p.ErrorDataReceived += (s, e) => OnOvpnLine(p, e.Data);
            p.Exited += (s, e) =>
            {
                // An exit from a process that has since been replaced or forgotten leaves the
                // state alone.
                if (ReferenceEquals(_ovpn, p))
                    SetOvpn(OvpnState.Exited, "process exited");
            };
            // Set before Start so the first output lines and the exit event already match this
            // process.
            _ovpn = p;
            SetOvpn(OvpnState.Connecting, "start");
            p.Start();
            try
            {
                // Asynchronous reads keep the redirected pipes drained. A failure is logged and
                // the process is still returned, but its lines are then not parsed.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                Log("openvpn output not read: " + ex.GetType().Name);
            }
            return p;
        }

        public static void ForgetOpenVpn()
        {
            // After this, lines and exit events from the old process no longer match _ovpn and are
            // ignored.
            _ovpn = null;
            _ovpnState = OvpnState.None;
            _ovpnStateAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Reports the state of the OpenVPN engine that OpenVpnRouteSession runs, so OpenVpnState
        /// tells the same state as that session; a state that did not change is not logged again.
        /// </summary>
        public static void NoteOpenVpnState(OvpnState s, string why)
        {
            if (_ovpnState != s) SetOvpn(s, why);
        }

        static void OnOvpnLine(Process p, string line)
        {
            if (line == null || !ReferenceEquals(_ovpn, p)) return;
            // Checked in order: the init-complete line means Connected, an exit or AUTH_FAILED
            // line means Exited, and a restart line moves to Reconnecting only once, so repeated
            // restart lines do not re-log or re-poke.
            if (RxUp.IsMatch(line)) SetOvpn(OvpnState.Connected, "up");
            else if (RxExit.IsMatch(line)) SetOvpn(OvpnState.Exited, Cut(line));
            else if (RxRestart.IsMatch(line) && _ovpnState != OvpnState.Reconnecting)
                SetOvpn(OvpnState.Reconnecting, Cut(line));
        }

        static void SetOvpn(OvpnState s, string why)
        {
            _ovpnState = s;
            _ovpnStateAt = DateTime.UtcNow;
            Log("openvpn " + s + " (" + why + ")");
            // Every change wakes the monitor so that Tick sees the new state at once.
            Poke();
        }

        static string Cut(string s) { s = (s ?? "").Trim(); return s.Length <= 120 ? s : s.Substring(0, 120); }

        static readonly Regex RxUp = new Regex("Initialization Sequence Completed", RegexOptions.Compiled);
        static readonly Regex RxExit = new Regex("process exiting|Exiting due to fatal error|AUTH_FAILED", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        static readonly Regex RxRestart = new Regex("process restarting|Restart pause|restarting \\[|Inactivity timeout", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        static readonly object _logLock = new object();
        static readonly Queue<string> _log = new Queue<string>();

        public static void Log(string s)
        {
            lock (_logLock)
            {
                // Only the newest 40 entries are kept; older ones are dropped.
                _log.Enqueue(DateTime.Now.ToString("MM-dd HH:mm:ss") + " " + s);
                while (_log.Count > 40) _log.Dequeue();
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, oldest entry first.
        /// </summary>
        public static string[] RecentLog() { lock (_logLock) { return _log.ToArray(); } }
    }
}

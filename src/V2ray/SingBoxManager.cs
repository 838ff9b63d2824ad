using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ikev2VPN.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ikev2VPN.V2ray
{
    /// <summary>
    /// Runs the V2Ray engine that ships beside the program (sing-box, or its Windows 7 build on
    /// Windows 7) with a configuration made from the chosen server's V2Ray outbound, port and
    /// DNS, and a local proxy inbound that the system proxy points at while connected.
    /// </summary>
    public class SingBoxManager
    {
        public const string ENGINE_EXE = "sing-box.exe";
        public const string ENGINE_EXE_WIN7 = "sing-box-win7.exe";
        private const int LOG_LINES = 200;

        /// <summary>
        /// The engine's recent output lines, oldest first, kept across runs for the diagnostics.
        /// </summary>
        public static readonly ConcurrentQueue<string> RecentLog = new ConcurrentQueue<string>();

        private readonly object _gate = new object();
        private Process _engine;
        private string _configPath;

        /// <summary>
        /// Set while the last start lasts: the configuration it used, to run it again with new LAN
        /// names.
        /// </summary>
        private string _outbound, _dns;
        private int _serverPort;

        /// <summary>
        /// The port of the local proxy inbound on 127.0.0.1.
        /// </summary>
        public int LocalPort { get; private set; }

        public string Failure { get; private set; }

        public bool IsRunning
        {
            get
            {
                lock (_gate)
                {
                    try { return _engine != null && !_engine.HasExited; }
                    catch { return false; }
                }
            }
        }

        /// <summary>
        /// The engine's file: the Windows 7 build on Windows 7.
        /// </summary>
        public static string EnginePath()
        {
            string exe = (Global.OS_VERSION ?? "").StartsWith("Windows 7") ? ENGINE_EXE_WIN7 : ENGINE_EXE;
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
        }

        /// <summary>
        /// The engine configuration (sing-box 1.12 or later): the server's outbound (its V2Ray
        /// config, a JSON outbound, with the server port) whose own server name is resolved by
        /// the local resolver, DNS through the server's resolver, the LAN names resolved to their
        /// office addresses and sent direct, private addresses direct, and a local mixed
        /// (HTTP and SOCKS) inbound.
        /// </summary>
        public static JObject BuildConfig(string v2config, int serverPort, string dns, int localPort, IDictionary<string, string> lanHosts)
        {
            JObject outbound = JObject.Parse(v2config);
            outbound["tag"] = "proxy";
            if (serverPort > 0) outbound["server_port"] = serverPort;
            // Resolving the proxy's own server through the proxy would loop.
            outbound["domain_resolver"] = "local";
            JObject direct = new JObject { ["type"] = "direct", ["tag"] = "direct" };
            string resolver = string.IsNullOrWhiteSpace(dns) ? "1.1.1.1" : dns.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)[0];

            JArray names = new JArray((lanHosts ?? new Dictionary<string, string>()).Keys.ToArray());
            JObject predefined = new JObject();
            foreach (var kv in lanHosts ?? new Dictionary<string, string>()) predefined[kv.Key] = kv.Value;

            JArray dnsServers = new JArray(new JObject { ["type"] = "udp", ["tag"] = "remote", ["server"] = resolver, ["detour"] = "proxy" },
                new JObject { ["type"] = "local", ["tag"] = "local" });
            JArray dnsRules = new JArray();
            JArray routeRules = new JArray(new JObject { ["ip_is_private"] = true, ["outbound"] = "direct" });
            if (names.Count > 0)
            {
                dnsServers.Insert(0, new JObject { ["type"] = "hosts", ["tag"] = "lan", ["predefined"] = predefined });
                dnsRules.Add(new JObject { ["domain"] = names, ["server"] = "lan" });
                routeRules.Insert(0, new JObject { ["domain"] = names.DeepClone(), ["outbound"] = "direct" });
                // An outbound resolves with its own resolver, not dns.rules: the names sent
                // direct are looked up in the office hosts.
                direct["domain_resolver"] = "lan";
            }

            return new JObject
            {
                ["log"] = new JObject { ["level"] = "info", ["timestamp"] = true },
                ["dns"] = new JObject { ["servers"] = dnsServers, ["rules"] = dnsRules, ["final"] = "remote" },
                ["inbounds"] = new JArray(new JObject { ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = "127.0.0.1", ["listen_port"] = localPort }),
                ["outbounds"] = new JArray(outbound, direct),
                ["route"] = new JObject { ["rules"] = routeRules, ["final"] = "proxy", ["default_domain_resolver"] = "remote" }
            };
        }

        private static int FreeLocalPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Starts the engine, its inbound on localPort or, with 0, on a free port; false with
        /// Failure set when it could not start.
        /// </summary>
        public bool Start(string v2config, int serverPort, string dns, IDictionary<string, string> lanHosts, int localPort = 0)
        {
            lock (_gate)
            {
                StopLocked();
                Failure = "";
                try
                {
                    string exe = EnginePath();
                    if (!File.Exists(exe)) { Failure = "The V2Ray engine " + Path.GetFileName(exe) + " is not installed beside the program."; return false; }
                    LocalPort = localPort > 0 ? localPort : FreeLocalPort();
                    _outbound = v2config; _serverPort = serverPort; _dns = dns;
                    JObject config = BuildConfig(v2config, serverPort, dns, LocalPort, lanHosts);
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Global.APP_NAME, "V2ray");
                    Directory.CreateDirectory(dir);
                    _configPath = Path.Combine(dir, "config.json");
                    File.WriteAllText(_configPath, config.ToString(Formatting.Indented), new UTF8Encoding(false));

                    Process p = new Process();
                    p.StartInfo = new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = "run -c \"" + _configPath + "\"",
                        WorkingDirectory = dir,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    p.EnableRaisingEvents = true;
                    p.OutputDataReceived += (s, e) => Note(e.Data);
                    p.ErrorDataReceived += (s, e) => Note(e.Data);
                    // An engine that ends by itself wakes the connection watch at once.
                    p.Exited += (s, e) => { Note("engine exited"); ConnectionMonitor.Poke(); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    _engine = p;
                    ConnectionMonitor.Log("v2ray engine started " + Path.GetFileName(exe) + " port " + LocalPort);
                    return true;
                }
                catch (Exception ex)
                {
                    Failure = "The V2Ray engine did not start: " + ex.Message;
                    StopLocked();
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs the engine again with the same server, the same local port (where the system
        /// proxy points) and new LAN names; nothing when it is not running.
        /// </summary>
        public bool Restart(IDictionary<string, string> lanHosts)
        {
            string outbound, dns; int port, local;
            lock (_gate)
            {
                if (_engine == null || _outbound == null) return false;
                outbound = _outbound; dns = _dns; port = _serverPort; local = LocalPort;
            }
            return Start(outbound, port, dns, lanHosts, local);
        }

        /// <summary>
        /// True once the local inbound accepts connections.
        /// </summary>
        public bool IsListening()
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    return c.ConnectAsync(IPAddress.Loopback, LocalPort).Wait(500) && c.Connected;
                }
            }
            catch { return false; }
        }

        public void Stop()
        {
            lock (_gate) { StopLocked(); }
        }

        private void StopLocked()
        {
            Process p = _engine;
            _engine = null;
            _outbound = null;
            if (p != null)
            {
                try { if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); } } catch { }
                try { p.Dispose(); } catch { }
                ConnectionMonitor.Log("v2ray engine stopped");
            }
            // The configuration holds the server's credentials.
            if (_configPath != null) { try { SecurityHelper.SecureDeleteFile(_configPath); } catch { try { File.Delete(_configPath); } catch { } } }
            _configPath = null;
        }

        private static void Note(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            RecentLog.Enqueue(DateTime.Now.ToString("MM-dd HH:mm:ss") + " " + line);
            string dropped;
            while (RecentLog.Count > LOG_LINES) RecentLog.TryDequeue(out dropped);
        }
    }
}

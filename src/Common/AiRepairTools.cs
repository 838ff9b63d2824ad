/*
 * Executes diagnostic and repair actions on the local Windows machine by tool name, for requests
 * that arrive with a mode and a declared risk level, and hands back a ToolExecResult whose
 * OutputJson carries the tool's findings. ExecuteAsync moves the work onto the thread pool.
 * ExecuteSync checks the name against the per-mode sets and the risk tables, dispatches to one
 * Run* method, then masks every string in the returned JSON with MaskPii before serializing it.
 * Most Run* methods gather data through the registry, WMI, the network classes or hidden child
 * processes started by RunHiddenCmd and RunPowerShellJson, which share one timeout and
 * cancellation loop. Changes outside this class go through the registry, browser preference files,
 * service control and the app's own global and helper classes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ikev2VPN.Rest;
using Ikev2VPN.V2ray;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ikev2VPN.Common {

    /// <summary>
    /// AI 자율 복구 챗봇: 클라이언트 측 도구 레지스트리.
    /// 서버가 보낸 도구를 "이름 + 위험도" 로만 실행하며, 명령·경로는 전부 코드가 가진다.
    /// 모든 결과는 민감정보(Windows 사용자 경로/이메일/MAC/호스트 변량) 마스킹 후 반환한다.
    /// </summary>
    internal static class AiRepairTools {

        // ---------------------------------------------------------------
        // 권한 체계: 진단 = 허용 / 수정 = 확인 후 허용
        // ---------------------------------------------------------------
        static readonly HashSet<string> Mode2Whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            // 진단 (무해 / 무해+네트워크프로브)
            "sys_info", "titan_report", "net_status", "cert_count", "service_status", "probe_url", "dns_lookup", "event_errors", "titan_log_tail", "vpn_settings_check", "security_status",
            // VPN 설정 자가수리
            "cert_cleanup", "disable_proxy", "flush_dns", "clear_titan_leftovers", "reset_vpn_entry", "restart_net_service",
            // 고위험
            "create_restore_point", "reset_network_stack", "reinstall_net_driver", "reboot_pc"
        };
        /// <summary>
        /// Mode2Whitelist and this set decide which names a session in mode 2 or mode 3 may run. A
        /// name must be in the set for the exact mode passed, so any other mode value rejects every
        /// tool. Both sets compare without case, and a few names such as security_status,
        /// create_restore_point and reboot_pc appear in both.
        /// </summary>
        static readonly HashSet<string> Mode3Whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            // 진단 (무해 / 무해+1회 GET / 보안·3자 스캔)
            "pc_health", "audio_printer_status", "browser_net_check", "app_crash_events", "security_status",
            "startup_items", "recent_installs", "browser_extensions", "browser_notify_sites", "disk_health", "office_info", "update_status",
            // 파일/브라우저/Office/업데이트 쓰기 수리 (확인 후 허용)
            "restart_spooler_audio", "clear_browser_dns_proxy", "run_wsreset",
            "defender_quick_scan", "clear_temp", "browser_notify_revoke", "office_safe_start",
            // 고위험
            "create_restore_point", "run_sfc_scannow", "reboot_pc", "dism_restorehealth", "winget_reinstall"
        };
        /// <summary>
        /// KnownRisk treats names here as risk 0. They cover the read-only diagnostics of both
        /// modes, so a server may declare any risk of 0 or above for them.
        /// </summary>
        static readonly HashSet<string> Risk0Tools = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "sys_info", "titan_report", "net_status", "cert_count", "service_status", "probe_url", "dns_lookup", "event_errors", "titan_log_tail", "vpn_settings_check",
            "pc_health", "audio_printer_status", "browser_net_check", "app_crash_events", "security_status", "startup_items", "recent_installs", "browser_extensions", "browser_notify_sites", "disk_health", "office_info", "update_status"
        };
        /// <summary>
        /// KnownRisk treats names here as risk 2. Every name found in neither table, including
        /// write tools like flush_dns or clear_temp, falls through to risk 1.
        /// </summary>
        static readonly HashSet<string> Risk2Tools = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "reset_network_stack", "reinstall_net_driver", "reboot_pc",
            "run_sfc_scannow", "dism_restorehealth", "winget_reinstall"
        };

        /// <summary>
        /// Maps a tool name to the minimum risk the server must declare, checking the risk-0 set
        /// before the risk-2 set. A null name becomes "" and so yields 1. Example:
        /// KnownRisk("REBOOT_PC") returns 2 because the sets ignore case, and an unknown name such
        /// as "foo" returns 1.
        /// </summary>
        public static int KnownRisk(string tool) {
            if (Risk0Tools.Contains(tool ?? "")) return 0;
            if (Risk2Tools.Contains(tool ?? "")) return 2;
            return 1;
        }

        // ---------------------------------------------------------------
        // PII 마스킹
        // ---------------------------------------------------------------
        // PowerShell JSON kept as text holds paths with escaped, doubled backslashes.
        static readonly Regex RxWinUserPath = new Regex(@"([A-Za-z]:\\{1,2}Users\\{1,2})([^\\/\r\n""']+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches a local part, an at sign, a dotted domain and a final label of two or more
        /// letters; the whole match becomes &lt;email&gt;.
        /// </summary>
        static readonly Regex RxEmail = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
        /// <summary>
        /// Matches six hex pairs joined by colons or hyphens, bounded by word breaks so a longer
        /// hex run is not cut in the middle.
        /// </summary>
        static readonly Regex RxMac = new Regex(@"\b([0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}\b", RegexOptions.Compiled);
        // 시스템 명령(nslookup/netsh 등)은 개인 도메인·SSID·계정 정보를 흘리지 않는지 감시한다.
        // "키: 값" 형태는 값을 통째로 지우고, SSID(BSSID) 는 SSID 를 가린다.
        static readonly Regex RxPersonalLine = new Regex(@"((?:^|\n)\s*(?:User|DeviceId|Host Name|SSID|BSSID|Profile|配置文件|主机名|호스트 이름|프로필)[^:\r\n]{0,40}:\s*)[^\r\n]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Applies four replacements in a fixed order: user folder names in Windows paths, e-mail
        /// addresses, MAC addresses, then the value part of lines that start with a personal key.
        /// Example: "C:\Users\someone\Desktop" becomes "C:\Users\&lt;user&gt;\Desktop", and a line
        /// "   Host Name . . . : box" keeps its prefix up to the colon and ends in
        /// "&lt;masked&gt;". Null or empty input gives "".
        /// </summary>
        public static string MaskPii(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            s = RxWinUserPath.Replace(s, "$1<user>");
            s = RxEmail.Replace(s, "<email>");
            s = RxMac.Replace(s, "<mac>");
            s = RxPersonalLine.Replace(s, "$1<masked>");
            return s;
        }

        /// <summary>
        /// Result record filled by ExecuteSync. ExitCode is 0 on success or a tool's own exit code.
        /// ExecuteSync itself uses 403 for a rejected name or risk, 404 for a whitelisted name with
        /// no case, 130 on cancellation and 1 on any other exception. The three flags are set only
        /// by create_restore_point and reboot_pc.
        /// </summary>
        public sealed class ToolExecResult {
            public string Tool;
            public int Risk;
            public int ExitCode;
            public int DurationMs;
            public string OutputJson;
            public bool RestorePointCreated;
            public bool RestorePointUnsupported;
            public bool RebootScheduled;
        }

        // ---------------------------------------------------------------
        // 실행 진입점 (동기 실행부를 Task.Run 으로 감싼다)
        // ---------------------------------------------------------------
        public static Task<ToolExecResult> ExecuteAsync(
            int mode, string toolName, int risk, JObject args,
            string sessionCode, string sessionToken, CancellationToken ct = default(CancellationToken)) {
            // A null args becomes an empty JObject, so every tool can index it without null
            // checks. Because ct is also passed to Task.Run, a token that is already cancelled
            // yields a cancelled task without running ExecuteSync at all.
            return Task.Run(() => ExecuteSync(mode, toolName, risk, args ?? new JObject(), sessionCode, sessionToken, ct), ct);
        }

        /// <summary>
        /// Validates, dispatches and packages one tool call. Tool failures do not escape as
        /// exceptions: each exception from a Run* method is turned into an error JSON and an exit
        /// code. The mode must be exactly 2 or 3 for any tool to pass the whitelist test.
        /// </summary>
        static ToolExecResult ExecuteSync(int mode, string toolName, int risk, JObject args, string sessionCode, string sessionToken, CancellationToken ct) {
            Stopwatch sw = Stopwatch.StartNew();
            string tool = (toolName ?? "").Trim();
            ToolExecResult r = new ToolExecResult { Tool = tool, Risk = risk, ExitCode = 0 };
            // The name is trimmed first, so " flush_dns " is accepted. The switch below lowercases
            // it again, because the sets match without case but the case labels are lowercase.
            bool inWhitelist = (mode == 2 && Mode2Whitelist.Contains(tool)) || (mode == 3 && Mode3Whitelist.Contains(tool));
            // Example: reboot_pc in mode 2 declared with risk 1 gives 1 < KnownRisk 2, so it is
            // refused with declared_risk 1 and known_risk 2. A declared risk above the known one
            // passes.
            if (inWhitelist && risk < KnownRisk(tool)) { // 서버 risk 선언이 알려진 위험도보다 낮으면 차단
                r.ExitCode = 403;
                r.OutputJson = new JObject { ["error"] = "risk_mismatch", ["tool"] = tool, ["declared_risk"] = risk, ["known_risk"] = KnownRisk(tool) }.ToString(Formatting.None);
                r.DurationMs = (int)sw.ElapsedMilliseconds;
                return r;
            }
            // Reached only when the name is absent from the set for this mode, which includes any
            // mode other than 2 or 3. The reply echoes the mode so the server can see which list
            // was applied.
            if (!inWhitelist) {
                r.ExitCode = 403;
                r.OutputJson = new JObject { ["error"] = "tool_not_in_client_whitelist", ["tool"] = tool, ["mode"] = mode }.ToString(Formatting.None);
                r.DurationMs = (int)sw.ElapsedMilliseconds;
                return r;
            }
            try {
                JObject data;
                // Each case fills data with a JObject. A case may also write r.ExitCode through an
                // out parameter, so a tool's own exit code reaches the caller as it is.
                switch (tool.ToLowerInvariant()) {
                    // ---------------- 진단 ----------------
                    case "sys_info": data = RunSysInfo(); break;
                    case "titan_report": data = RunTitanReport(); break;
                    case "vpn_settings_check": data = RunVpnSettingsCheck(); break;
                    case "net_status": data = RunNetStatus(); break;
                    case "cert_count": data = RunCertCount(); break;
                    // The same fixed service list is used on every call; service_status reads
                    // nothing from args.
                    case "service_status": data = RunServiceStatus(new[] { "RasMan", "IKEEXT", "PolicyAgent", "SstpSvc", "Dnscache", "BFE", "MpsSvc", "WinHttpAutoProxySvc" }); break;
                    case "probe_url": data = RunProbeUrl(args); break;
                    case "dns_lookup": data = RunDnsLookup(args, ct); break;
                    case "event_errors": data = RunEventErrors(ct); break;
                    case "titan_log_tail": data = RunTitanLogTail(); break;
                    // ---------------- 레벨1: VPN 설정 자가수리 ----------------
                    case "cert_cleanup": data = RunCertCleanup(); break;
                    case "disable_proxy": data = RunDisableProxy(true, ct); break;
                    case "flush_dns": data = RunFlushDns(ct); break;
                    case "clear_titan_leftovers": data = RunClearTitanLeftovers(); break;
                    case "reset_vpn_entry": {
                        // RemoveOurEntries runs first and Describe afterwards, so entry_after
                        // shows the saved entry state once the removal has finished.
                        string reset = RasEntryGuard.RemoveOurEntries("ai-repair");
                        data = new JObject { ["result"] = reset, ["entry_after"] = RasEntryGuard.Describe() };
                        break;
                    }
                    case "restart_net_service": data = RunRestartNetService(ct); break;
                    // ---------------- 레벨2: 고위험 복구 ----------------
                    case "create_restore_point":
                        // A restore point that was not created becomes exit code 1 here, even
                        // though the tool itself returned normally. Both flags are copied into the
                        // result.
                        data = RunCreateRestorePoint(out bool rpCreated, out bool rpUnsupported, ct);
                        r.RestorePointCreated = rpCreated;
                        r.RestorePointUnsupported = rpUnsupported;
                        if (!rpCreated) r.ExitCode = 1;
                        break;
                    case "reset_network_stack": data = RunResetNetworkStack(ct); break;
                    case "reinstall_net_driver": data = RunReinstallNetDriver(ct); break;
                    case "reboot_pc":
                        // The session code and token are passed down so the tool can store them
                        // before the restart is scheduled. RebootScheduled is true only when
                        // shutdown.exe exited with 0.
                        data = RunScheduleReboot(sessionCode, sessionToken, out bool rebooted, ct);
                        r.RebootScheduled = rebooted;
                        break;
                    // ---------------- 레벨3: PC 주변환경 진단/자가수리 ----------------
                    case "pc_health": data = RunPcHealth(); break;
                    case "audio_printer_status": data = RunAudioPrinterStatus(); break;
                    case "browser_net_check": data = RunBrowserNetCheck(args); break;
                    case "app_crash_events": data = RunAppCrashEvents(args, ct); break;
                    case "restart_spooler_audio": data = RunRestartSpoolerAudio(args, ct); break;
                    case "clear_browser_dns_proxy": data = RunClearBrowserDnsProxy(ct); break;
                    case "run_wsreset": data = RunWsReset(ct); break;
                    // These tools receive r.ExitCode directly as their out argument, so the child
                    // process or the tool's own check decides the reported exit code.
                    case "run_sfc_scannow": data = RunSfcScan(ct, out r.ExitCode); break;
                    case "security_status": data = RunSecurityStatus(ct); break;
                    case "startup_items": data = RunStartupItems(ct); break;
                    case "recent_installs": data = RunRecentInstalls(args); break;
                    case "browser_extensions": data = RunBrowserExtensions(); break;
                    case "browser_notify_sites": data = RunBrowserNotifySites(); break;
                    case "browser_notify_revoke": data = RunBrowserNotifyRevoke(args, out r.ExitCode); break;
                    case "disk_health": data = RunDiskHealth(ct); break;
                    case "office_info": data = RunOfficeInfo(); break;
                    case "office_safe_start": data = RunOfficeSafeStart(args, out r.ExitCode); break;
                    case "update_status": data = RunUpdateStatus(ct); break;
                    case "defender_quick_scan": data = RunDefenderQuickScan(ct, out r.ExitCode); break;
                    case "clear_temp": data = RunClearTemp(); break;
                    // ---------------- 고위험 (관리자 권한) ----------------
                    case "dism_restorehealth": data = RunDismRestoreHealth(ct, out r.ExitCode); break;
                    case "winget_reinstall": data = RunWingetReinstall(args, ct, out r.ExitCode); break;
                    // Reachable only for a name that is in a whitelist but has no case here; it is
                    // reported as 404 rather than thrown.
                    default:
                        r.ExitCode = 404;
                        data = new JObject { ["error"] = "unhandled_tool" };
                        break;
                }
                // Masking runs on each string value before serializing, so paths keep single
                // backslashes and multi-line output keeps its line breaks for the patterns.
                foreach (JValue v in data.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList()) v.Value = MaskPii((string)v.Value);
                // Compact formatting keeps the payload on one line; masking has already run on
                // every string value at this point.
                r.OutputJson = data.ToString(Formatting.None);
            } catch (OperationCanceledException) {
                r.ExitCode = 130;
                r.OutputJson = "{\"error\":\"cancelled_by_user\"}";
            } catch (Exception ex) {
                r.ExitCode = 1;
                r.OutputJson = new JObject { ["error"] = ex.GetType().Name, ["message"] = MaskPii(ex.Message) }.ToString(Formatting.None);
            }
            // The duration is measured from the start of ExecuteSync, so it includes validation
            // and masking as well as the tool's own work.
            r.DurationMs = (int)sw.ElapsedMilliseconds;
            return r;
        }

        // ===================================================================
        // 프로세스 실행 유틸 (전부 숨김 · 타임아웃 · stdout+stderr 캡처)
        // ===================================================================
        static string RunHiddenCmd(string fileName, string arguments, int timeoutMs, out int exitCode, CancellationToken ct = default(CancellationToken), Encoding enc = null) {
            // Starts a hidden child process, collects stdout and stderr, and stops the process at
            // timeoutMs or on cancellation. exitCode stays -1 when the process could not be
            // started or an exception occurred; the return value is then "failed_to_start" or
            // "error: " plus the message.
            exitCode = -1;
            try {
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true
                };
                // Without an explicit encoding the output is decoded with the culture's OEM code
                // page, the one classic console tools write in. Callers pass UTF-8 or UTF-16 when
                // the tool writes that instead.
                psi.StandardOutputEncoding = enc ?? OemEncoding();
                psi.StandardErrorEncoding = enc ?? OemEncoding();
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi)) {
                    if (p == null) return "failed_to_start";
                    // Both streams are read asynchronously before waiting starts, so a child that
                    // fills one pipe buffer cannot stall while this loop only waits for exit.
                    Task<string> tOut = p.StandardOutput.ReadToEndAsync();
                    Task<string> tErr = p.StandardError.ReadToEndAsync();
                    Stopwatch sw = Stopwatch.StartNew();
                    // Polls every 250 ms, so cancellation and the timeout are noticed within about
                    // a quarter second. Example: timeoutMs 4000 allows about sixteen polls before
                    // the process is killed and "timeout" is returned with exit code 124.
                    while (!p.WaitForExit(250)) {
                        if (ct.IsCancellationRequested) {
                            try { p.Kill(); } catch { }
                            // Kill comes before the throw so the child does not outlive a
                            // cancelled call; the exception then reaches ExecuteSync through the
                            // rethrow below.
                            ct.ThrowIfCancellationRequested();
                        }
                        if (sw.ElapsedMilliseconds >= timeoutMs) {
                            try { p.Kill(); } catch { }
                            exitCode = 124;
                            return "timeout";
                        }
                    }
                    exitCode = p.ExitCode;
                    string err = tErr.Result ?? "";
                    if (err.TrimStart().StartsWith("#< CLIXML")) err = ""; // PowerShell 진행률 노이즈 제거
                    // Stdout comes first, and stderr is appended after a newline only when it is
                    // non-empty; the combined text is trimmed.
                    return (tOut.Result + (string.IsNullOrEmpty(err) ? "" : "\n" + err)).Trim();
                }
            } catch (OperationCanceledException) {
                // Cancellation must reach ExecuteSync, so it is rethrown instead of being folded
                // into the "error: " string like every other exception.
                throw;
            } catch (Exception ex) {
                return "error: " + ex.Message;
            }
        }

        static string RunPowerShellJson(string psScript, int timeoutMs, out int exitCode, CancellationToken ct) {
            // The prefix silences progress records and switches PowerShell's console output to
            // UTF-8, which matches the Encoding.UTF8 used to decode it below.
            string script = "$ProgressPreference = 'SilentlyContinue'; [Console]::OutputEncoding = [System.Text.Encoding]::UTF8; " + psScript;
            // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces. This keeps quotes, pipes and braces in psScript from being reinterpreted
            // by the command line.
            string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return RunHiddenCmd(AiGlobals.SysTool(@"WindowsPowerShell\v1.0\powershell.exe"),
                "-NoProfile -NonInteractive -EncodedCommand " + enc, timeoutMs, out exitCode, ct, Encoding.UTF8);
        }

        /// <summary>
        /// Falls back to Encoding.Default if the culture's OEM code page cannot be loaded.
        /// </summary>
        static Encoding OemEncoding() {
            try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { return Encoding.Default; }
        }

        /// <summary>
        /// Reads the current user's WinINet proxy settings. Missing values default to 0 or "", and
        /// a missing key or any registry error yields an empty object instead of an exception.
        /// </summary>
        static JObject ReadWinInetProxy() {
            JObject o = new JObject();
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false)) {
                    if (key != null) {
                        o["proxy_enable"] = Convert.ToInt32(key.GetValue("ProxyEnable", 0));
                        o["proxy_server"] = Convert.ToString(key.GetValue("ProxyServer", "")) ?? "";
                        o["auto_config_url"] = Convert.ToString(key.GetValue("AutoConfigURL", "")) ?? "";
                    }
                }
            } catch { }
            return o;
        }

        // ===================================================================
        // 진단 도구
        // ===================================================================
        static JObject RunSysInfo() {
            // Gathers OS, app and connection state from the app's globals. The restore point
            // sequence and the security process list are added in separate try blocks, so either
            // can fail without losing the rest.
            JObject o = new JObject {
                ["os_version"] = Environment.OSVersion.VersionString,
                ["is_64bit"] = Environment.Is64BitOperatingSystem,
                ["app_version"] = Global.APP_VERSION,
                ["app_build"] = Global.BUILD_NUMBER,
                ["is_connected"] = Global.IsConnected,
                ["connecting_now"] = (Global.mainView != null && Global.mainView.IsConnectingNow),
                ["selected_protocol"] = (Global.selectedProtocol ?? ""),
                ["openvpn_state"] = ConnectionMonitor.OpenVpnState.ToString(),
                ["dns_protection_on"] = DnsProtectionManager.IsProtectionEnabled,
                ["dns_protection_switch"] = DnsProtectionManager.IsProtectionWanted,
                ["wininet_proxy"] = ReadWinInetProxy()
            };
            // GetMaxRestorePointSequence returns -1 when the WMI query fails and 0 when no restore
            // points exist.
            try { o["restore_point_seq"] = GetMaxRestorePointSequence(); } catch { }
            try {
                // Records only which of these process names are running; each Process object is
                // disposed right after the check.
                string[] secWatch = new[] { "360tray", "360sd", "ZhuDongFangYu", "hipsdaemon", "QQPCRTP", "ksafe", "MsMpEng", "avp" };
                JArray secRun = new JArray();
                foreach (string n in secWatch) {
                    Process[] ps = Process.GetProcessesByName(n);
                    if (ps.Length > 0) secRun.Add(n);
                    foreach (Process p in ps) { p.Dispose(); }
                }
                o["security_processes"] = secRun;
            } catch { }
            return o;
        }

        static JObject RunTitanReport() {
            // 자동 수리/끊김 분석이 쓰는 것과 같은 현장 리포트
            string rep = NetworkHealer.BuildDiagReport("AI-" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper()) ?? "";
            rep = DropSection(rep, "[LAN names"); // 컴퓨터 이름·로컬 도메인이라 블록 통째 제거
            rep = RxHost.Replace(rep, m => KeepHost(m.Value) ? m.Value : "<host>"); // 호스트명은 "가리기" 방침 — 허용 목록 도메인만 원문 유지
            // The cap applies after section removal and host masking. A 25000-character report
            // keeps its first 20000 characters plus a truncation marker, then MaskPii runs over
            // the result.
            if (rep.Length > 20000) rep = rep.Substring(0, 20000) + "\n...(truncated)";
            return new JObject { ["report"] = MaskPii(rep) };
        }

        // 호스트명 "가리기" 방침: 허용 목록의 도메인(서비스 도메인 및 공용 서비스)만 원문 유지해 지원 가치 보존.
        static bool KeepHost(string h) {
            // Compares in lower case against a fixed list and keeps an exact match or any
            // subdomain. Example: "update.microsoft.com" ends with ".microsoft.com" and is kept,
            // while "notmicrosoft.com" passes neither test and becomes <host>.
            string hl = (h ?? "").ToLowerInvariant();
            string[] fixedAllowed = { "vpn-service.example", "partner-one.example", "partner-two.example", "gateway-host.example", "partner-three.example", "relay-one.example", "relay-two.example", "microsoft.com", "windowsupdate.com", "msftconnecttest.com", "google.com", "gstatic.com", "youtube.com", "baidu.com" };
            foreach (string a in fixedAllowed) {
                if (hl == a || hl.EndsWith("." + a)) return true;
            }
            return false;
        }
        /// <summary>
        /// Matches one or more dot-terminated labels followed by one of the listed final labels.
        /// Dotted IP addresses never match, so this pattern leaves them as they are.
        /// </summary>
        static readonly Regex RxHost = new Regex(@"\b(?:[a-z0-9-]+\.)+(?:com|net|org|cn|kr|jp|io|top|co|info|me|tv|cc|xyz|app|dev|edu|gov)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Removes one bracketed section, from the heading through the line break before the next
        /// line that starts with "[". Example: "A\n[LAN names]\nx\n[Next]\ny" becomes
        /// "A\n[Next]\ny". If no later section exists, everything from the heading on is dropped; a
        /// missing heading leaves the text as is.
        /// </summary>
        static string DropSection(string rep, string head) {
            int from = rep.IndexOf(head, StringComparison.Ordinal);
            if (from < 0) return rep;
            int end = rep.IndexOf("\n[", from + 1, StringComparison.Ordinal);
            return rep.Substring(0, from) + (end > 0 ? rep.Substring(end + 1) : "");
        }

        static JObject RunVpnSettingsCheck() {
            // Each probe has its own try, so one failing helper still leaves the others in the
            // result. The first two record the error text; the rest just leave their key absent.
            JObject o = new JObject();
            try { o["saved_entry"] = RasEntryGuard.Describe(); } catch (Exception e) { o["saved_entry"] = "error " + e.Message; }        // 저장된 연결 엔트리
            try { o["per_connection_proxy"] = ConnProxy.Describe(); } catch (Exception e) { o["per_connection_proxy"] = "error " + e.Message; } // 엔트리별 프록시
            try { o["leftover_titan_dns_rules"] = NetworkHealer.CountTitanNrptRules(null); } catch { }                                  // NRPT DNS 분할정책
            try { o["own_v2ray_engine_running"] = NetworkHealer.IsOwnEngineRunning(); } catch { }
            try { o["other_vpn_programs"] = PcHints.DescribeOtherVpns(); } catch { }
            try { o["network_hints"] = PcHints.DescribeNetworkHints(); } catch { }
            try { o["root_certificates"] = PcHints.DescribeRoots(); } catch { }
            return o;
        }

        static JObject RunNetStatus() {
            // Lists IPv4 details for each non-loopback interface that is up. Down interfaces are
            // also listed when their description contains TAP or Miniport or their name contains
            // Titan, so inactive tunnel adapters still show.
            JArray arr = new JArray();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                try {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (ni.OperationalStatus != OperationalStatus.Up && ni.Description.IndexOf("TAP", StringComparison.OrdinalIgnoreCase) < 0
                        && ni.Description.IndexOf("Miniport", StringComparison.OrdinalIgnoreCase) < 0
                        && ni.Name.IndexOf("Titan", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    IPInterfaceProperties props = ni.GetIPProperties();
                    // Only IPv4 unicast, gateway and DNS addresses are kept, and gateway entries
                    // with a null address are skipped.
                    List<string> ipv4 = props.UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork).Select(u => u.Address.ToString()).ToList();
                    List<string> gateways = props.GatewayAddresses.Where(g => g.Address != null && g.Address.AddressFamily == AddressFamily.InterNetwork).Select(g => g.Address.ToString()).ToList();
                    List<string> dns = props.DnsAddresses.Where(d => d.AddressFamily == AddressFamily.InterNetwork).Select(d => d.ToString()).ToList();
                    int mtu = 0;
                    // The MTU stays 0 when the interface has no IPv4 properties or the call
                    // throws.
                    try { mtu = props.GetIPv4Properties()?.Mtu ?? 0; } catch { }
                    arr.Add(new JObject {
                        ["name"] = ni.Name,
                        ["desc"] = ni.Description,
                        ["type"] = ni.NetworkInterfaceType.ToString(),
                        ["status"] = ni.OperationalStatus.ToString(),
                        ["ipv4"] = new JArray(ipv4),
                        ["gateways"] = new JArray(gateways),
                        ["dns"] = new JArray(dns),
                        ["mtu"] = mtu
                    });
                } catch { }
            }
            return new JObject { ["interfaces"] = arr };
        }

        /// <summary>
        /// Reads the certificate store state through RootCertRepair, together with the latest
        /// backup. has_backup and latest_backup_count report false and 0 when no backup exists.
        /// </summary>
        static JObject RunCertCount() {
            var snap = RootCertRepair.InspectStore();
            var bak = RootCertRepair.GetLatestBackupInfo();
            return new JObject {
                ["lm_root_count"] = snap.LmRootCount,
                ["cu_only_root_count"] = snap.CuPhysicalOnlyCount,
                ["subject_bytes_total"] = snap.SubjectBytesTotal,
                ["count_threshold"] = RootCertRepair.CountThreshold,
                ["subject_bytes_threshold"] = RootCertRepair.SubjectBytesThreshold,
                ["is_over_threshold"] = snap.IsOverThreshold,
                ["installed_required_count"] = snap.InstalledRequiredUtoCount,
                ["titan_root_summary"] = PcHints.DescribeRoots(),
                ["expired_removable_count"] = snap.ExpiredRemovableCount,
                ["prunable_ms_ctl_count"] = snap.PrunableMsCtlCount,
                ["preserved_private_or_system_count"] = snap.PreservedPrivateOrSystemCount,
                ["ms_ctl_verified"] = snap.MsCtlVerified,
                ["has_backup"] = (bak != null),
                ["latest_backup_count"] = (bak != null ? bak.CertificateCount : 0)
            };
        }

        /// <summary>
        /// Reports each named service's status string. A service that does not exist or cannot be
        /// queried is recorded as "unavailable" with the exception type, so every name gets an
        /// entry.
        /// </summary>
        static JObject RunServiceStatus(string[] serviceNames) {
            JObject o = new JObject();
            foreach (string sn in serviceNames) {
                try {
                    using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController(sn)) {
                        o[sn] = sc.Status.ToString();
                    }
                } catch (Exception e) {
                    o[sn] = "unavailable (" + e.GetType().Name + ")";
                }
            }
            return new JObject { ["services"] = o };
        }

        /// <summary>
        /// 기본 프로브: 서버 API 호스트(AI 복구 health URL 포함) 응답 여부 + 지정 시 host:port TCP 연결 시험.
        /// 프록시를 거치지 않고 직접 요청한다.
        /// </summary>
        static JObject RunProbeUrl(JObject args) {
            JObject o = new JObject();
            List<string> urls = new List<string>();
            // Each base URL is normalized to end with exactly one slash, and the health URL is
            // added last. Results are keyed by host, so two URLs on the same host leave only the
            // later entry.
            foreach (string b in RestService.BaseUrls) urls.Add(b.TrimEnd('/') + "/");
            urls.Add("https://api.vpn-service.example/ai_repair/v1/health");
            foreach (string u in urls) {
                // 각 API 호스트가 응답하는지 본다.
                Stopwatch apiSw = Stopwatch.StartNew();
                try {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
                    // Proxy is set to null so the request goes straight to the host; a 5 s limit
                    // applies to both the request and the read.
                    req.Proxy = null; req.Timeout = 5000; req.ReadWriteTimeout = 5000;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                        o[new Uri(u).Host] = new JObject { ["ok"] = true, ["http"] = (int)resp.StatusCode, ["ms"] = apiSw.ElapsedMilliseconds };
                    }
                } catch (Exception e) {
                    // Non-2xx replies also land here, since GetResponse throws WebException for
                    // them. So ok false can mean the host did answer, but with an error status.
                    o[new Uri(u).Host] = new JObject { ["ok"] = false, ["error"] = e.Message, ["ms"] = apiSw.ElapsedMilliseconds };
                }
            }
            string host = (string)args["host"];
            // The port defaults to 443. A value that is not an integer makes the cast throw, and
            // ExecuteSync then reports the whole call as an error.
            int port = args["port"] != null ? (int)args["port"] : 443;
            if (!string.IsNullOrWhiteSpace(host)) {
                // The host is trimmed and the connect is limited to 4 s. No TCP test runs when
                // host is absent or blank.
                o["target_tcp"] = TestTcpConnect(host.Trim(), port, 4000);
            }
            return o;
        }

        /// <summary>
        /// hostname:port 에 대해 제한 시간 내 TCP 연결을 시도해 도달 가능성을 판정한다.
        /// </summary>
        static JObject TestTcpConnect(string host, int port, int timeoutMs) {
            // Wait returns false when the connect has not finished within timeoutMs. A refused or
            // unresolvable target faults the task, so Wait throws and the catch reports the
            // message.
            Stopwatch sw = Stopwatch.StartNew();
            try {
                using (TcpClient tc = new TcpClient()) {
                    if (!tc.ConnectAsync(host, port).Wait(timeoutMs)) {
                        return new JObject { ["host"] = host, ["port"] = port, ["ok"] = false, ["error"] = "timeout" };
                    }
                    return new JObject { ["host"] = host, ["port"] = port, ["ok"] = tc.Connected, ["ms"] = sw.ElapsedMilliseconds };
                }
            } catch (Exception e) {
                return new JObject { ["host"] = host, ["port"] = port, ["ok"] = false, ["error"] = e.Message };
            }
        }

        static JObject RunDnsLookup(JObject args, CancellationToken ct) {
            string domain = (string)args["domain"] ?? "node.gateway-host.example";
            // A missing domain uses the default name. Characters outside letters, digits, dot and
            // hyphen are stripped, then leading hyphens are removed so the value cannot be read as
            // an nslookup option. Example: " -x;evil host.com " becomes "-xevilhost.com" and then
            // "xevilhost.com". An empty result falls back to the default name.
            domain = Regex.Replace(domain.Trim(), @"[^A-Za-z0-9.-]", "").TrimStart('-');
            if (string.IsNullOrEmpty(domain)) domain = "node.gateway-host.example";
            JArray ips = new JArray();
            string error = null;
            try {
                // Resolves through the system resolver first. A failure only fills
                // system_dns_error, and the nslookup queries still run.
                foreach (IPAddress a in Dns.GetHostAddresses(domain)) ips.Add(a.ToString());
            } catch (Exception e) {
                error = e.Message;
            }
            // 현재 시스템 DNS 결과와 공개 DNS(nslookup 지정)를 함께 비교.
            int e223, e1;
            // The same name is asked of two fixed resolvers, with 4.5 s each; each output is cut
            // to its first 600 characters below.
            string n223 = RunHiddenCmd("nslookup.exe", domain + " 223.5.5.5", 4500, out e223, ct);
            string n1 = RunHiddenCmd("nslookup.exe", domain + " 1.1.1.1", 4500, out e1, ct);
            return new JObject {
                ["domain"] = domain,
                ["system_dns_ips"] = ips,
                ["system_dns_error"] = error,
                ["nslookup_223_5_5_5"] = n223.Length > 600 ? n223.Substring(0, 600) : n223,
                ["nslookup_1_1_1_1"] = n1.Length > 600 ? n1.Substring(0, 600) : n1
            };
        }

        static JObject RunEventErrors(CancellationToken ct) {
            int code;
            // The filter takes the last 24 hours of Application and System events from the listed
            // providers, with Level 3 or lower (warning, error or critical), and keeps at most 12
            // of them.
            string filter = "@{LogName='Application','System'; StartTime=(Get-Date).AddHours(-24)} -ErrorAction SilentlyContinue | " +
                "Where-Object { $_.ProviderName -match 'RasClient|IKEEXT|Schannel|Rasman' -and $_.Level -le 3 } | " +
                "Select-Object -First 12 TimeCreated, ProviderName, Id, LevelDisplayName, Message | ConvertTo-Json -Compress";
            // The 8 s limit covers PowerShell start-up as well as the query. An empty result is
            // reported as "[]".
            string raw = RunPowerShellJson("Get-WinEvent -FilterHashtable " + filter, 8000, out code, ct);
            return new JObject {
                ["exit_code"] = code,
                ["events"] = string.IsNullOrWhiteSpace(raw) ? "[]" : (raw.Length > 8000 ? raw.Substring(0, 8000) : raw)  // ConvertTo-Json가 오류 시 평문을 낼 수 있어 문자열로 둔다
            };
        }

        static JObject RunTitanLogTail() {
            // Each source sits in its own try, so a failing helper only leaves its key out. Lines
            // are masked here already; the second pass in ExecuteSync leaves the inserted tokens
            // as they are.
            JObject o = new JObject();
            try {
                JArray arr = new JArray();
                foreach (string ln in ConnectionMonitor.RecentLog()) arr.Add(MaskPii(ln));
                o["connection_monitor"] = arr;
            } catch { }
            try { o["ras_errors"] = MaskPii(DiagExtras.DescribeRasErrors()); } catch { }
            // OpenVPN 진단 텍스트의 최근 부분
            try { string ov = OpenVpnRouteSession.DiagnosticText() ?? ""; o["openvpn"] = MaskPii(ov.Length > 6000 ? ov.Substring(ov.Length - 6000) : ov); } catch { }
            try {
                // 엔진(Xray/sing-box) 로그 최근 40줄 (호스트명은 허용 목록만 유지)
                string[] lines = SingBoxManager.RecentLog.ToArray();
                int from = Math.Max(0, lines.Length - 40);
                JArray le = new JArray();
                for (int i = from; i < lines.Length; i++) le.Add(MaskPii(RxHost.Replace(lines[i], m => KeepHost(m.Value) ? m.Value : "<host>")));
                o["v2ray_engine"] = le;
            } catch { }
            return o;
        }

        // ===================================================================
        // 레벨 1 — VPN 설정 자가수리
        // ===================================================================
        static JObject RunClearTitanLeftovers() {
            // Runs the leftover removal first and the DNS policy removal second, and reports the
            // NRPT rule count measured after that second step.
            JObject o = new JObject();
            try { o["cleanup"] = MaskPii(TitanCleanup.Run("ai-repair") ?? ""); } catch (Exception e) { o["cleanup"] = "error " + e.Message; }
            try { NetworkHealer.CleanupStaleDnsPolicy(true); o["dns_rules_after"] = NetworkHealer.CountTitanNrptRules(null); } catch { }      // NRPT 정리
            return o;
        }

        static JObject RunCertCleanup() {
            // 백업 → 필수 루트 보정 → 만료 정리 → 임계 초과 시 초과분 정리
            var before = RootCertRepair.InspectStore();
            var backup = RootCertRepair.CreateBackup();
            int added = RootCertRepair.EnsureRequiredRoots();
            int expRemoved = RootCertRepair.RemoveExpiredPublicRoots();
            var mid = RootCertRepair.InspectStore();
            int excessRemoved = 0;
            if (mid.IsOverThreshold) excessRemoved = RootCertRepair.PruneExcessMicrosoftRoots();
            var after = RootCertRepair.InspectStore();
            return new JObject {
                ["success"] = true,
                ["backup_sst"] = (backup != null ? backup.SstFilePath ?? "" : ""),
                ["total_before"] = before.LmRootCount,
                ["total_after"] = after.LmRootCount,
                ["required_installed"] = added,
                ["expired_removed"] = expRemoved,
                ["excess_removed"] = excessRemoved,
                ["ctl_verified"] = after.MsCtlVerified
            };
        }

        static JObject RunDisableProxy(bool forceEvenIfVpn, CancellationToken ct) {
            // Counts as an active proxy session only when the app is connected with the V2RAY
            // protocol.
            bool connected = Global.IsConnected && string.Equals(Global.selectedProtocol, "V2RAY", StringComparison.OrdinalIgnoreCase);
            JObject before = ReadWinInetProxy();
            // Only clear_browser_dns_proxy passes false; disable_proxy passes true and goes ahead
            // even during such a session.
            if (!forceEvenIfVpn && connected) {
                return new JObject { ["skipped"] = true, ["reason"] = "active_v2ray_proxy_session", ["before"] = before };
            }
            // 엔트리별 프록시는 WinINet 레지스트리와 별개로 정리
            string per = "";
            try { per = ConnProxy.Clean("ai-repair") ?? ""; } catch (Exception ex) { per = "error " + ex.Message; }
            try {
                // ProxyEnable is set to 0 and AutoConfigURL is removed, while ProxyServer stays in
                // place. The WinHTTP proxy is reset separately with netsh, because it is stored
                // apart from the WinINet settings.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true)) {
                    if (key != null) {
                        key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                        if (key.GetValue("AutoConfigURL") != null) key.DeleteValue("AutoConfigURL", false);
                    }
                }
            } catch { }
            int code;
            string net = RunHiddenCmd(AiGlobals.SysTool("netsh.exe"), "winhttp reset proxy", 5000, out code, ct);
            return new JObject { ["before"] = before, ["after"] = ReadWinInetProxy(), ["per_connection"] = per, ["winhttp_reset"] = net };
        }

        static JObject RunFlushDns(CancellationToken ct) {
            int code;
            // Runs ipconfig /flushdns with a 5 s limit and returns its exit code and text.
            string ip = RunHiddenCmd("ipconfig.exe", "/flushdns", 5000, out code, ct);
            return new JObject { ["exit_code"] = code, ["output"] = ip };
        }

        /// <summary>네트워크 서비스 재시작 — IKEv2(PolicyAgent→IKEEXT), RasMan</summary>
        static JObject RunRestartNetService(CancellationToken ct) {
            int code;
            // The exit codes of all these commands are ignored; the method reports only the final
            // service states. The three start types are set to demand first so net start does not
            // meet a disabled service, and PolicyAgent is started before IKEEXT.
            RunHiddenCmd("rasdial.exe", "/disconnect", 4000, out code, ct); // 기존 연결 우선 단절
            RunHiddenCmd("sc.exe", "config IKEEXT start= demand", 4000, out code, ct);
            RunHiddenCmd("sc.exe", "config PolicyAgent start= demand", 4000, out code, ct);
            RunHiddenCmd("sc.exe", "config RasMan start= demand", 4000, out code, ct);
            RunHiddenCmd("net.exe", "start PolicyAgent", 6000, out code, ct);
            RunHiddenCmd("net.exe", "start IKEEXT", 6000, out code, ct);
            return RunServiceStatus(new[] { "RasMan", "IKEEXT", "PolicyAgent" });
        }

        // ===================================================================
        // 레벨 2 — 고위험 복구 (확인 후 허용)
        // ===================================================================
        static int GetMaxRestorePointSequence() {
            // Reads every restore point's sequence number from WMI and returns the largest.
            // Returns 0 when there are none and -1 when the query fails.
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\default", "SELECT SequenceNumber FROM SystemRestore")) {
                    int max = 0;
                    foreach (ManagementObject mo in s.Get()) {
                        int v = Convert.ToInt32(mo["SequenceNumber"]);
                        if (v > max) max = v;
                    }
                    return max;
                }
            } catch { return -1; }
        }

        static JObject RunCreateRestorePoint(out bool created, out bool unsupported, CancellationToken ct) {
            created = false;
            unsupported = false;
            // The sequence number before the attempt is the baseline for deciding later whether a
            // new point appeared.
            int before = GetMaxRestorePointSequence();
            object prevFreq = null;
            bool hadFreq = false;
            try {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                    // CreateSubKey opens or creates the key in the 64-bit view. The old value, if
                    // any, is kept so the finally block can put it back exactly.
                    using (RegistryKey key = hklm.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\SystemRestore")) {
                        if (key != null) {
                            prevFreq = key.GetValue("SystemRestorePointCreationFrequency");
                            hadFreq = (prevFreq != null);
                            key.SetValue("SystemRestorePointCreationFrequency", 0, RegistryValueKind.DWord); // 24시간 쿨다운 일시 해제
                        }
                    }
                }
            } catch { }
            int code;
            string detail;
            // The previous frequency comes back even when the user cancels the command.
            try {
                // Checkpoint-Computer gets 45 s and stops on error; its text goes into detail.
                detail = RunPowerShellJson("Checkpoint-Computer -Description 'IxsaTix_AI_Repair' -RestorePointType 'MODIFY_SETTINGS' -ErrorAction Stop", 45000, out code, ct);
            } finally {
                try {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                        using (RegistryKey key = hklm.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\SystemRestore", true)) {
                            if (key != null) {
                                // A value that existed is written back, and a value that did not
                                // exist is deleted, so the registry ends as it started.
                                if (hadFreq) key.SetValue("SystemRestorePointCreationFrequency", prevFreq, RegistryValueKind.DWord);
                                else key.DeleteValue("SystemRestorePointCreationFrequency", false);
                            }
                        }
                    }
                } catch { }
            }
            // Example: before 12 and after 13 marks the point as created. Before -1 and after -1,
            // as when the WMI query fails, leaves created false and sets unsupported.
            int after = GetMaxRestorePointSequence();
            created = (after > 0 && after > before); // 새 시퀀스가 생겼을 때만 '생성됨' — exit code 만으로는 판단하지 않는다
            if (!created) unsupported = true;        // 새 시퀀스가 없으면 복원 지점은 만들어지지 않은 것
            return new JObject { ["restore_point_created"] = created, ["before_seq"] = before, ["after_seq"] = after, ["exit_code"] = code, ["detail"] = detail };
        }

        static JObject RunResetNetworkStack(CancellationToken ct) {
            int c1, c2, c3;
            // Runs the three commands in order, 10 s each for the netsh resets and 5 s for the
            // flush, then resets the WAN miniport. reboot_recommended is always true.
            string w = RunHiddenCmd(AiGlobals.SysTool("netsh.exe"), "winsock reset", 10000, out c1, ct);
            string ip = RunHiddenCmd(AiGlobals.SysTool("netsh.exe"), "int ip reset", 10000, out c2, ct);
            string dns = RunHiddenCmd("ipconfig.exe", "/flushdns", 5000, out c3, ct);
            try { NetworkHealer.ResetWanMiniport(); } catch { }
            return new JObject { ["winsock_reset_exit"] = c1, ["winsock_output"] = w, ["ip_reset_exit"] = c2, ["ip_output"] = ip, ["flushdns"] = dns, ["reboot_recommended"] = true };
        }

        static JObject RunReinstallNetDriver(CancellationToken ct) {
            // WAN Miniport 재기동 + 장치 재스캔
            try { NetworkHealer.ResetWanMiniport(); } catch { }
            int code;
            // pnputil /scan-devices gets 15 s. interfaces_after reuses RunNetStatus, so it shows
            // the adapter list as it stands once the rescan command has returned.
            string o = RunHiddenCmd(AiGlobals.SysTool("pnputil.exe"), "/scan-devices", 15000, out code, ct);
            return new JObject { ["pnputil_exit"] = code, ["output"] = o, ["interfaces_after"] = RunNetStatus()["interfaces"] };
        }

        /// <summary>
        /// 사용자가 확인을 끝낸 뒤 60초 후 재시작을 예약. 세션 코드/토큰은 재시작 후 결과 보고용으로 저장한다.
        /// </summary>
        static JObject RunScheduleReboot(string sessionCode, string sessionToken, out bool scheduled, CancellationToken ct) {
            // The code and token are saved before shutdown.exe runs, and a save error does not
            // stop the scheduling. shutdown /r /t 60 restarts after 60 s, and
            // CancelScheduledReboot can abort it within that window.
            scheduled = false;
            try {
                RegistryTools.SaveSetting(Global.APP_NAME, "PendingAiRepairCode", sessionCode ?? "");
                RegistryTools.SaveSetting(Global.APP_NAME, "PendingAiRepairToken", sessionToken ?? "");
            } catch { }
            int code;
            string o = RunHiddenCmd("shutdown.exe", "/r /t 60 /c \"IxsaTix AI Repair scheduled restart (60s)\"", 5000, out code, ct);
            scheduled = (code == 0);
            return new JObject { ["reboot_scheduled"] = scheduled, ["delay_seconds"] = 60, ["exit_code"] = code, ["output"] = o };
        }

        /// <summary>예약된 재시작을 취소</summary>
        public static void CancelScheduledReboot() {
            // Runs shutdown /a with a 4 s limit and no cancellation token; the output and exit
            // code are discarded.
            int code;
            RunHiddenCmd("shutdown.exe", "/a", 4000, out code);
        }

        // ===================================================================
        // 레벨 3 — PC 주변환경 진단/자가수리
        // ===================================================================
        static JObject RunPcHealth() {
            // Masking TickCount with int.MaxValue clears the sign bit, so a wrapped counter still
            // yields a non-negative uptime. Example: 7,200,000 ms gives 120 minutes.
            JObject o = new JObject {
                ["os_version"] = Environment.OSVersion.VersionString,
                ["uptime_minutes"] = (Environment.TickCount & int.MaxValue) / 60000,
                ["is_titan_connected"] = Global.IsConnected
            };
            try {
                JArray drives = new JArray();
                foreach (DriveInfo d in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed)) {
                    // Sizes are divided by 1073741824 (2^30) and rounded to two decimals. Example:
                    // 536870912000 bytes gives 500.0.
                    drives.Add(new JObject { ["name"] = d.Name, ["free_gb"] = Math.Round(d.AvailableFreeSpace / 1073741824.0, 2), ["total_gb"] = Math.Round(d.TotalSize / 1073741824.0, 2) });
                }
                o["drives"] = drives;
            } catch { }
            try {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey rp = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", false)) {
                    // The mere presence of the RebootPending key sets pending_reboot to true.
                    o["pending_reboot"] = (rp != null);
                }
            } catch { }
            try {
                // Each process is read inside its own try, which returns null for processes that
                // exit or deny access, and is disposed in finally. Working sets are summed per
                // process name in whole MB, and the ten largest names are kept. Example: three
                // processes named "svc" at 40, 50 and 60 MB appear once as 150 MB.
                var top = Process.GetProcesses()
                    .Select(p => { try { return new { n = p.ProcessName, m = p.WorkingSet64 / 1048576 }; } catch { return null; } finally { p.Dispose(); } })
                    .Where(x => x != null)
                    .GroupBy(x => x.n)
                    .Select(g => new JObject { ["process"] = g.Key, ["working_set_mb"] = g.Sum(x => x.m) })
                    .OrderByDescending(j => (long)j["working_set_mb"]).Take(10);
                o["top_memory_processes"] = new JArray(top);
            } catch { }
            return o;
        }

        static JObject RunAudioPrinterStatus() {
            // Starts from the service status object and adds the sound devices and the spool file
            // count to it, so all of them end up in one result.
            JObject svc = RunServiceStatus(new[] { "Spooler", "Audiosrv", "AudioEndpointBuilder" });
            try {
                JArray sound = new JArray();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name, Status FROM Win32_SoundDevice")) {
                    foreach (ManagementObject mo in s.Get()) {
                        sound.Add(new JObject { ["name"] = Convert.ToString(mo["Name"]), ["status"] = Convert.ToString(mo["Status"]) });
                    }
                }
                svc["sound_devices"] = sound;
            } catch { }
            try {
                string spoolDir = Path.Combine(Environment.SystemDirectory, "spool", "PRINTERS");
                // Counts the files in the system spool\PRINTERS folder; the count is 0 when the
                // folder does not exist.
                svc["stuck_spool_files"] = Directory.Exists(spoolDir) ? Directory.GetFiles(spoolDir).Length : 0;
            } catch { }
            return svc;
        }

        /// <summary>
        /// 브라우저 네트워크 진단 — 지정 URL(기본 Baidu)의 DNS 해석과 HTTPS 요청 1회, WinINet 프록시 상태를 확인한다.
        /// </summary>
        static JObject RunBrowserNetCheck(JObject args) {
            string target = ((string)args["target"] ?? "https://www.baidu.com").Trim();
            if (!target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                target = "https://" + target;
            JObject o = new JObject { ["target"] = target, ["wininet_proxy"] = ReadWinInetProxy(), ["is_titan_connected"] = Global.IsConnected };
            try {
                Uri uri = new Uri(target);
                List<string> ips = Dns.GetHostAddresses(uri.Host).Select(x => x.ToString()).ToList();
                o["dns_ips"] = new JArray(ips);
                // Unlike RunProbeUrl, the request keeps the default system proxy. Any failure,
                // including DNS errors or a non-2xx status, ends up in error with http_ok false.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                req.Timeout = 6000; req.ReadWriteTimeout = 6000;
                req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    o["http_ok"] = true; o["http_status"] = (int)resp.StatusCode;
                }
            } catch (Exception e) {
                o["http_ok"] = false; o["error"] = e.Message;
            }
            return o;
        }

        static JObject RunAppCrashEvents(JObject args, CancellationToken ct) {
            // The hint keeps only letters, digits, dot, underscore and hyphen, so it cannot close
            // the single-quoted PowerShell strings it is placed in. Example: "my app's" becomes
            // "myapps". The dot still acts as a regex wildcard under -match.
            string hint = Regex.Replace(((string)args["app_hint"] ?? "").Trim(), @"[^A-Za-z0-9._-]", "");
            string extra = string.IsNullOrEmpty(hint) ? "" : " | Where-Object { $_.Message -match '" + hint + "' -or $_.ProviderName -match '" + hint + "' }";
            int code;
            // Filters the Application log for the listed event IDs over the last 72 hours, applies
            // the optional hint, keeps 12 events and caps the raw text at 8000 characters.
            string raw = RunPowerShellJson(
                "Get-WinEvent -FilterHashtable @{LogName='Application'; Id=1000,1001,1002,1033,11708,10005; StartTime=(Get-Date).AddHours(-72)} -ErrorAction SilentlyContinue" + extra +
                " | Select-Object -First 12 TimeCreated, ProviderName, Id, Message | ConvertTo-Json -Compress", 8000, out code, ct);
            return new JObject { ["exit_code"] = code, ["events"] = string.IsNullOrWhiteSpace(raw) ? "[]" : (raw.Length > 8000 ? raw.Substring(0, 8000) : raw) };
        }

        static JObject RunRestartSpoolerAudio(JObject args, CancellationToken ct) {
            // A missing value means both. Any value other than spooler, audio or both restarts
            // nothing, but the status of all three services is still returned.
            string which = ((string)args["target_service"] ?? "both").Trim().ToLowerInvariant();
            int code;
            if (which == "spooler" || which == "both") {
                RunHiddenCmd("net.exe", "stop Spooler /y", 8000, out code, ct);
                RunHiddenCmd("net.exe", "start Spooler", 8000, out code, ct);
            }
            if (which == "audio" || which == "both") {
                RunHiddenCmd("net.exe", "stop Audiosrv /y", 8000, out code, ct);
                // AudioEndpointBuilder is started before Audiosrv; the exit codes of these
                // commands are ignored.
                RunHiddenCmd("net.exe", "start AudioEndpointBuilder", 8000, out code, ct);
                RunHiddenCmd("net.exe", "start Audiosrv", 8000, out code, ct);
            }
            return RunServiceStatus(new[] { "Spooler", "Audiosrv", "AudioEndpointBuilder" });
        }

        static JObject RunClearBrowserDnsProxy(CancellationToken ct) {
            // Passes false, so the proxy step is skipped during an active V2RAY connection, while
            // the DNS flush always runs.
            JObject proxy = RunDisableProxy(false, ct);
            JObject dns = RunFlushDns(ct);
            return new JObject { ["proxy"] = proxy, ["dns"] = dns };
        }

        static JObject RunWsReset(CancellationToken ct) {
            int code;
            // wsreset -i gets 12 s; a longer run is killed and reported as "timeout".
            string o = RunHiddenCmd(AiGlobals.SysTool("wsreset.exe"), "-i", 12000, out code, ct);
            return new JObject { ["exit_code"] = code, ["output"] = o };
        }

        static JObject RunSfcScan(CancellationToken ct, out int exitCode) {
            // The output is decoded as UTF-16 and the limit is 1,800,000 ms (30 minutes). Only the
            // last 4000 characters, the tail of the run, are kept.
            string output = RunHiddenCmd(AiGlobals.SysTool("sfc.exe"), "/scannow", 1800000, out exitCode, ct, Encoding.Unicode);
            return new JObject { ["exit_code"] = exitCode, ["output"] = output.Length > 4000 ? output.Substring(output.Length - 4000) : output };
        }

        // ---------------------------------------------------------------
        // 보안 솔루션 상태 진단 — 상태·동작 여부만 읽기 전용 확인
        // ---------------------------------------------------------------
        static JObject RunSecurityStatus(CancellationToken ct) {
            JObject o = new JObject();
            int code;
            try {
                JArray av = new JArray();
                // productState is formatted as six hex digits without being interpreted; for
                // example, 397568 becomes "061100". A failing antivirus query records only the
                // exception type name.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct")) {
                    foreach (ManagementObject mo in s.Get()) {
                        av.Add(new JObject { ["name"] = Convert.ToString(mo["displayName"]) ?? "", ["state"] = mo["productState"] != null ? Convert.ToUInt32(mo["productState"]).ToString("X6") : "" });
                    }
                }
                o["security_center_antivirus"] = av;
            } catch (Exception e) { o["security_center_error"] = e.GetType().Name; }
            try {
                JArray fw = new JArray();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT displayName, productState FROM FirewallProduct")) {
                    foreach (ManagementObject mo in s.Get()) {
                        fw.Add(new JObject { ["name"] = Convert.ToString(mo["displayName"]) ?? "", ["state"] = mo["productState"] != null ? Convert.ToUInt32(mo["productState"]).ToString("X6") : "" });
                    }
                }
                o["security_center_firewall"] = fw;
            } catch { }
            string mpRaw = RunPowerShellJson("Get-MpComputerStatus -ErrorAction SilentlyContinue | Select-Object AMServiceEnabled, AntivirusEnabled, RealTimeProtectionEnabled, AntivirusSignatureAge, QuickScanAge, FullScanAge | ConvertTo-Json -Compress", 10000, out code, ct);
            // The output is parsed only when it starts like a JSON object, and invalid JSON is
            // kept as defender_raw. Empty or other output becomes the fixed unavailable text.
            if (!string.IsNullOrWhiteSpace(mpRaw) && mpRaw.TrimStart().StartsWith("{")) {
                try { o["defender_status"] = JObject.Parse(mpRaw); } catch { o["defender_raw"] = mpRaw; }
            } else {
                o["defender_status"] = "unavailable_or_managed_by_3p";
            }
            return o;
        }

        // ---------------------------------------------------------------
        // 시작프로그램·최근 설치 프로그램(예약작업까지 포함)
        // ---------------------------------------------------------------
        static JObject RunStartupItems(CancellationToken ct) {
            // Collects autostart entries from three Run keys, the two Startup folders and
            // non-Microsoft scheduled tasks, reporting names rather than full command lines.
            JArray runEntries = new JArray();
            // The delegate reads at most 25 values per key and keeps only the program file name of
            // each command, so arguments and full paths are not reported. Any registry failure
            // just skips that key.
            Action<RegistryHive, RegistryView, string, string> ReadRunKey = delegate (RegistryHive hive, RegistryView view, string subKey, string scope) {
                try {
                    using (RegistryKey hk = RegistryKey.OpenBaseKey(hive, view)) {
                        using (RegistryKey key = hk.OpenSubKey(subKey, false)) {
                            if (key == null) return;
                            foreach (string name in key.GetValueNames().Take(25)) {
                                string target = ExtractCommandExeName(Convert.ToString(key.GetValue(name, "")) ?? "");
                                runEntries.Add(new JObject { ["scope"] = scope, ["name"] = MaskPii(name), ["target"] = target });
                            }
                        }
                    }
                } catch { }
            };
            const string runSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            ReadRunKey(RegistryHive.CurrentUser, RegistryView.Default, runSubKey, "HKCU");
            // HKLM is read through both the 64-bit and the 32-bit view, because 32-bit programs
            // register under the WOW6432Node copy of Run.
            ReadRunKey(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKLM64");
            ReadRunKey(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKLM32");
            JArray folderEntries = new JArray();
            foreach (var folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup }) {
                try {
                    string dir = Environment.GetFolderPath(folder);
                    if (!Directory.Exists(dir)) continue;
                    // At most 20 files per folder are listed, and desktop.ini is skipped.
                    foreach (string file in Directory.GetFiles(dir).Take(20)) {
                        string shortName = Path.GetFileName(file);
                        if (!string.Equals(shortName, "desktop.ini", StringComparison.OrdinalIgnoreCase)) folderEntries.Add(shortName);
                    }
                } catch { }
            }
            int code;
            // In this C# literal "\\\\" reaches PowerShell as "\\", a regex for one backslash, so
            // a path under a Users folder has its user part replaced by %USERPROFILE%. Tasks under
            // \Microsoft\ and disabled tasks are excluded, only the first action is shown, and
            // arguments longer than 90 characters are cut.
            string taskRaw = RunPowerShellJson(
                "Get-ScheduledTask -ErrorAction SilentlyContinue | Where-Object { $_.TaskPath -notlike '\\Microsoft\\*' -and $_.State -ne 'Disabled' } | Select-Object -First 30 | ForEach-Object { $a = $_.Actions | Select-Object -First 1; $exe = [string]$a.Execute; $arg = [string]$a.Arguments; $exe = $exe -replace '(?i)[A-Z]:\\\\Users\\\\[^\\\\]+', '%USERPROFILE%'; $arg = $arg -replace '(?i)[A-Z]:\\\\Users\\\\[^\\\\]+', '%USERPROFILE%'; if ($arg.Length -gt 90) { $arg = $arg.Substring(0, 90) + '...' }; $tr = ($_.Triggers | ForEach-Object { ($_.CimClass.CimClassName -replace 'MSFT_Task','' -replace 'Trigger','') + $(if ($_.Repetition.Interval) { '/every ' + $_.Repetition.Interval } else { '' }) }) -join ','; [pscustomobject]@{ TaskName = $_.TaskName; TaskPath = $_.TaskPath; State = $_.State.ToString(); Run = ($exe + ' ' + $arg).Trim(); Triggers = $tr; Hidden = [bool]$_.Settings.Hidden } } | ConvertTo-Json -Compress", 9000, out code, ct);
            return new JObject { ["registry_run"] = runEntries, ["startup_folder_names"] = folderEntries, ["scheduled_tasks"] = ParseJsonTokenOrString(taskRaw) };
        }

        /// <summary>
        /// Returns just the file name of the program in a command line. Example: "\"C:\Program
        /// Files\Tool\tool.exe\" --min" gives "tool.exe", and "C:\Tools\run.exe /q" gives
        /// "run.exe". An unquoted path with spaces is cut at the first space.
        /// </summary>
        static string ExtractCommandExeName(string cmd) {
            if (string.IsNullOrWhiteSpace(cmd)) return "";
            string trimmed = cmd.Trim();
            if (trimmed.StartsWith("\"")) {
                int end = trimmed.IndexOf('"', 1);
                // An opening quote with no closing match leaves the string untouched, opening
                // quote included.
                if (end > 1) trimmed = trimmed.Substring(1, end - 1);
            } else {
                int space = trimmed.IndexOf(' ');
                if (space > 0) trimmed = trimmed.Substring(0, space);
            }
            // If Path.GetFileName throws on characters invalid in a path, the masked text is
            // returned instead.
            try { return Path.GetFileName(trimmed); } catch { return MaskPii(trimmed); }
        }

        /// <summary>
        /// Empty output becomes an empty array, and text starting with "[" or "{" is parsed as
        /// JSON. Anything else, or JSON that fails to parse, is returned as a string cut to 3000
        /// characters.
        /// </summary>
        static JToken ParseJsonTokenOrString(string raw) {
            if (string.IsNullOrWhiteSpace(raw)) return new JArray();
            string t = raw.Trim();
            if (t.StartsWith("[") || t.StartsWith("{")) {
                try { return JToken.Parse(t); } catch { }
            }
            return t.Length > 3000 ? t.Substring(0, 3000) : t;
        }

        static JObject RunRecentInstalls(JObject args) {
            // days is clamped to 1..90. Example: 0 becomes 1, 120 becomes 90, and a missing value
            // gives 30. The cutoff is midnight that many days before today.
            int days = args["days"] != null ? (int)args["days"] : 30;
            if (days < 1) days = 1;
            if (days > 90) days = 90;
            DateTime cutoff = DateTime.Today.AddDays(-days);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<JObject> items = new List<JObject>();
            Action<RegistryHive, RegistryView, string> ReadUninstallKey = delegate (RegistryHive hive, RegistryView view, string path) {
                try {
                    using (RegistryKey hk = RegistryKey.OpenBaseKey(hive, view)) {
                        using (RegistryKey parent = hk.OpenSubKey(path, false)) {
                            if (parent == null) return;
                            foreach (string sub in parent.GetSubKeyNames()) {
                                try {
                                    using (RegistryKey key = parent.OpenSubKey(sub, false)) {
                                        if (key == null) continue;
                                        string name = (Convert.ToString(key.GetValue("DisplayName", "")) ?? "").Trim();
                                        if (string.IsNullOrEmpty(name)) continue;
                                        string raw = (Convert.ToString(key.GetValue("InstallDate", "")) ?? "").Trim();
                                        DateTime dt;
                                        // Entries without an InstallDate in yyyyMMdd form are
                                        // skipped, and so are dates more than two days in the
                                        // future.
                                        if (!DateTime.TryParseExact(raw, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt)) continue;
                                        if (dt < cutoff || dt > DateTime.Today.AddDays(2)) continue;
                                        string ver = (Convert.ToString(key.GetValue("DisplayVersion", "")) ?? "").Trim();
                                        string pub = (Convert.ToString(key.GetValue("Publisher", "")) ?? "").Trim();
                                        // The same name, version and date found in more than one
                                        // of the three views counts only once.
                                        string id = name + "|" + ver + "|" + raw;
                                        if (!seen.Add(id)) continue;
                                        items.Add(new JObject { ["name"] = MaskPii(name), ["version"] = ver, ["publisher"] = MaskPii(pub), ["install_date"] = dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) });
                                    }
                                } catch { }
                            }
                        }
                    }
                } catch { }
            };
            const string uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            const string uninstallUserPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            ReadUninstallKey(RegistryHive.LocalMachine, RegistryView.Registry64, uninstallPath);
            ReadUninstallKey(RegistryHive.LocalMachine, RegistryView.Registry32, uninstallPath);
            ReadUninstallKey(RegistryHive.CurrentUser, RegistryView.Default, uninstallUserPath);
            // The yyyy-MM-dd strings sort in date order, so ordering them as text gives newest
            // first. At most 40 entries are kept, and count reflects that trimmed list.
            var latest = items.OrderByDescending(x => (string)x["install_date"]).Take(40).ToList();
            return new JObject { ["days"] = days, ["count"] = latest.Count, ["programs"] = new JArray(latest) };
        }

        static JObject RunBrowserExtensions() {
            // Scans the Default profile under several browsers' user data folders; other profiles
            // are not read.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var roots = new List<Tuple<string, string>> {
                Tuple.Create("chrome", Path.Combine(local, @"Google\Chrome\User Data")),
                Tuple.Create("edge", Path.Combine(local, @"Microsoft\Edge\User Data")),
                Tuple.Create("360se", Path.Combine(roaming, @"360se6\User Data")),
                Tuple.Create("360chrome", Path.Combine(local, @"360Chrome\Chrome\User Data")),
                Tuple.Create("360chromex", Path.Combine(local, @"360ChromeX\Chrome\User Data")),
                Tuple.Create("qqbrowser", Path.Combine(local, @"Tencent\QQBrowser\User Data"))
            };
            JArray result = new JArray();
            foreach (var root in roots) {
                try {
                    if (!Directory.Exists(root.Item2)) continue;
                    string extRoot = Path.Combine(root.Item2, "Default", "Extensions");
                    if (!Directory.Exists(extRoot)) continue;
                    // Up to 40 extension folders per browser are read. The "Temp" folder is
                    // skipped, and each extension's version folder is the first one in descending
                    // name order.
                    foreach (string extDir in Directory.GetDirectories(extRoot).Take(40)) {
                        string extId = Path.GetFileName(extDir);
                        if (string.IsNullOrEmpty(extId) || string.Equals(extId, "Temp", StringComparison.OrdinalIgnoreCase)) continue;
                        string[] versions;
                        try { versions = Directory.GetDirectories(extDir); } catch { continue; }
                        if (versions.Length == 0) continue;
                        string verDir = versions.OrderByDescending(d => d).First();
                        string manifestPath = Path.Combine(verDir, "manifest.json");
                        if (!File.Exists(manifestPath)) continue;
                        try {
                            JObject man = JObject.Parse(File.ReadAllText(manifestPath, Encoding.UTF8));
                            string name = (string)man["name"] ?? "";
                            string version = (string)man["version"] ?? Path.GetFileName(verDir);
                            // Names of the form __MSG_key__ stand for a localized string and are
                            // looked up in the extension's _locales folder. If that fails, the
                            // name stays as written.
                            if (name.StartsWith("__MSG_", StringComparison.Ordinal)) {
                                string resolved = ResolveExtensionLocaleMessage(verDir, name);
                                if (!string.IsNullOrWhiteSpace(resolved)) name = resolved;
                            }
                            // Names are cut to 80 characters; an extension with a missing or
                            // unreadable manifest is left out silently.
                            result.Add(new JObject { ["browser"] = root.Item1, ["id"] = extId, ["name"] = name.Length > 80 ? name.Substring(0, 80) : name, ["version"] = version });
                        } catch { }
                    }
                } catch { }
            }
            return new JObject { ["count"] = result.Count, ["extensions"] = result };
        }

        static string ResolveExtensionLocaleMessage(string verDir, string msgToken) {
            // Example: "__MSG_appName__" trims to "MSG_appName" and then to "appName". Keys in
            // messages.json are matched without case.
            string key = msgToken.Trim('_');
            if (key.StartsWith("MSG_", StringComparison.OrdinalIgnoreCase)) key = key.Substring(4);
            string localesDir = Path.Combine(verDir, "_locales");
            if (!Directory.Exists(localesDir)) return null;
            // The preferred locales are tried in this order. Only when none of them exists are the
            // first two locale folders used instead, and the first non-empty message wins.
            var preferred = new[] { "ko", "zh_CN", "en", "en_US" };
            var candidates = new List<string>();
            foreach (string loc in preferred) {
                string path = Path.Combine(localesDir, loc, "messages.json");
                if (File.Exists(path)) candidates.Add(path);
            }
            if (candidates.Count == 0) {
                try {
                    foreach (string d in Directory.GetDirectories(localesDir).Take(2)) {
                        string path = Path.Combine(d, "messages.json");
                        if (File.Exists(path)) candidates.Add(path);
                    }
                } catch { }
            }
            foreach (string path in candidates) {
                try {
                    JObject root = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                    foreach (JProperty prop in root.Properties()) {
                        if (string.Equals(prop.Name, key, StringComparison.OrdinalIgnoreCase)) {
                            string message = (string)prop.Value["message"];
                            if (!string.IsNullOrWhiteSpace(message)) return message;
                        }
                    }
                } catch { }
            }
            return null;
        }

        /// <summary>
        /// 알림 허용(setting=1) 사이트 목록을 각 브라우저 Preferences(Chromium 공통 JSON)에서 읽어 반환.
        /// 브라우저가 파일을 열고 있어도 FileShare.ReadWrite 로 읽기는 가능하므로 실행 중인지와 무관하게 수행.
        /// </summary>
        static JObject RunBrowserNotifySites() {
            // Reads each Default profile's Preferences file and lists the notification exceptions
            // whose setting is 1. A missing file, invalid JSON or a missing path skips that
            // browser.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roots = new[] {
                Tuple.Create("chrome", Path.Combine(local, @"Google\Chrome\User Data\Default\Preferences")),
                Tuple.Create("edge", Path.Combine(local, @"Microsoft\Edge\User Data\Default\Preferences"))
            };
            JArray allowed = new JArray();
            foreach (var br in roots) {
                try {
                    if (!File.Exists(br.Item2)) continue;
                    string text;
                    using (FileStream fs = new FileStream(br.Item2, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8)) { text = sr.ReadToEnd(); }
                    JObject root;
                    try { root = JObject.Parse(text); } catch { continue; }
                    JObject exceptions = root.SelectToken("profile.content_settings.exceptions.notifications") as JObject;
                    if (exceptions == null) continue;
                    foreach (JProperty prop in exceptions.Properties()) {
                        JObject host = prop.Value as JObject;
                        if (host == null) continue;
                        // A missing setting counts as 0 and is not listed.
                        int setting = (int?)host["setting"] ?? 0;
                        if (setting != 1) continue;
                        allowed.Add(new JObject { ["browser"] = br.Item1, ["site"] = prop.Name });
                    }
                } catch { }
            }
            return new JObject { ["allowed_count"] = allowed.Count, ["allowed_sites"] = allowed };
        }

        /// <summary>
        /// 디스크 정보 — 여유 공간·물리 디스크 상태·신뢰성 카운터(온도 등).
        /// </summary>
        static JObject RunDiskHealth(CancellationToken ct) {
            // Volume data comes from DriveInfo for ready fixed drives. Physical disk and
            // reliability data come from two PowerShell calls of 8 s each, and both pass through
            // ParseJsonTokenOrString, so failures arrive as text.
            JObject o = new JObject();
            try {
                JArray vols = new JArray();
                foreach (DriveInfo d in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed)) {
                    vols.Add(new JObject { ["drive"] = d.Name, ["format"] = d.DriveFormat, ["free_gb"] = Math.Round(d.AvailableFreeSpace / 1073741824.0, 2), ["total_gb"] = Math.Round(d.TotalSize / 1073741824.0, 2) });
                }
                o["volumes"] = vols;
            } catch { }
            int code;
            string wmi = RunPowerShellJson(
                "Get-PhysicalDisk -ErrorAction SilentlyContinue | Select-Object FriendlyName, MediaType, OperationalStatus, HealthStatus, @{N='SizeGB';E={[math]::Round($_.Size/1GB,1)}} | ConvertTo-Json -Compress", 8000, out code, ct);
            o["physical_disks"] = ParseJsonTokenOrString(wmi);
            string rel = RunPowerShellJson(
                "Get-PhysicalDisk -ErrorAction SilentlyContinue | Get-StorageReliabilityCounter -ErrorAction SilentlyContinue | Select-Object DeviceId, Temperature, Wear, ReadErrorsTotal, WriteErrorsTotal | ConvertTo-Json -Compress", 8000, out code, ct);
            o["reliability"] = ParseJsonTokenOrString(rel);
            return o;
        }

        /// <summary>
        /// Office/WPS 버전과 COM 추가기능 — 추가기능은 Excel/Word 튕김·기동 지연의 흔한 원인.
        /// </summary>
        static JObject RunOfficeInfo() {
            // Collects the Click-to-Run configuration, whether the listed suite settings key
            // exists, and the COM add-ins of four apps. wps_installed is written only when that
            // key exists, never as false.
            JObject o = new JObject();
            try {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey c2r = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration", false)) {
                    if (c2r != null) {
                        o["click_to_run"] = new JObject {
                            ["version"] = Convert.ToString(c2r.GetValue("VersionToReport", "")) ?? "",
                            ["platform"] = Convert.ToString(c2r.GetValue("Platform", "")) ?? "",
                            ["product_ids"] = Convert.ToString(c2r.GetValue("ProductReleaseIds", "")) ?? "",
                            ["channel"] = Convert.ToString(c2r.GetValue("AudienceData", "")) ?? ""
                        };
                    }
                }
            } catch { }
            try {
                using (RegistryKey hkcu = Registry.CurrentUser.OpenSubKey(@"Software\Kingsoft\Office\6.0\Common", false)) {
                    if (hkcu != null) o["wps_installed"] = true;
                }
            } catch { }
            JArray addins = new JArray();
            string[] apps = { "Excel", "Word", "PowerPoint", "Outlook" };
            // For each app, the delegate reads up to 20 add-in subkeys under
            // Software\Microsoft\Office\<app>\Addins, recording ProgID, masked friendly name and
            // LoadBehavior (0 if absent). One app failing does not stop the others.
            Action<RegistryHive, RegistryView, string> ReadAddins = delegate (RegistryHive hive, RegistryView view, string scope) {
                foreach (string app in apps) {
                    try {
                        using (RegistryKey hk = RegistryKey.OpenBaseKey(hive, view)) {
                            using (RegistryKey key = hk.OpenSubKey(@"Software\Microsoft\Office\" + app + @"\Addins", false)) {
                                if (key == null) continue;
                                foreach (string progId in key.GetSubKeyNames().Take(20)) {
                                    using (RegistryKey sub = key.OpenSubKey(progId, false)) {
                                        if (sub == null) continue;
                                        addins.Add(new JObject {
                                            ["app"] = app,
                                            ["scope"] = scope,
                                            ["prog_id"] = progId,
                                            ["friendly_name"] = MaskPii(Convert.ToString(sub.GetValue("FriendlyName", "")) ?? ""),
                                            ["load_behavior"] = Convert.ToInt32(sub.GetValue("LoadBehavior", 0))
                                        });
                                    }
                                }
                            }
                        }
                    } catch { }
                }
            };
            // HKCU and both HKLM views are read because add-ins can be registered per user or per
            // machine, and 32-bit programs on 64-bit Windows write under the 32-bit view.
            ReadAddins(RegistryHive.CurrentUser, RegistryView.Default, "HKCU");
            ReadAddins(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM64");
            ReadAddins(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM32");
            o["com_addins"] = addins;
            return o;
        }

        /// <summary>
        /// 업데이트 시스템 상태: 핵심 서비스 실행 여부 + 재부팅 대기 + 최근 업데이트 이벤트.
        /// </summary>
        static JObject RunUpdateStatus(CancellationToken ct) {
            // Starts from the status of five update-related services and adds the two reboot flags
            // and the recent update events to the same object.
            JObject o = RunServiceStatus(new[] { "wuauserv", "bits", "cryptsvc", "msiserver", "TrustedInstaller" });
            try {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                    bool cbs, wu;
                    // Each flag is true only when its registry key exists.
                    using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", false)) cbs = k != null;
                    using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", false)) wu = k != null;
                    o["cbs_reboot_pending"] = cbs;
                    o["wu_reboot_required"] = wu;
                }
            } catch { }
            int code;
            // Reads up to 15 update client events with the listed IDs from the last 14 days.
            string raw = RunPowerShellJson(
                "Get-WinEvent -FilterHashtable @{LogName='Microsoft-Windows-WindowsUpdateClient/Operational'; Id=19,20,25,31,43; StartTime=(Get-Date).AddDays(-14)} -ErrorAction SilentlyContinue | Select-Object -First 15 TimeCreated, Id, LevelDisplayName, Message | ConvertTo-Json -Compress", 9000, out code, ct);
            o["recent_update_events"] = ParseJsonTokenOrString(raw);
            return o;
        }

        /// <summary>Microsoft Defender 빠른 검사 — MpCmdRun.exe -Scan -ScanType 1</summary>
        static JObject RunDefenderQuickScan(CancellationToken ct, out int exitCode) {
            exitCode = 0;
            // A missing MpCmdRun.exe returns exit code 1 with an error before any scan starts.
            string mpCmd = FindMpCmdRunPath();
            if (string.IsNullOrEmpty(mpCmd) || !File.Exists(mpCmd)) {
                exitCode = 1;
                return new JObject { ["error"] = "mpcmdrun_not_found", ["message"] = "Microsoft Defender command-line utility not available on this system." };
            }
            // The quick scan gets 900,000 ms (15 minutes). exitCode is MpCmdRun's own code, or 124
            // on timeout.
            string o = RunHiddenCmd(mpCmd, "-Scan -ScanType 1", 900000, out exitCode, ct);
            int pc;
            // Counts the threats that Get-MpThreat still lists; output that is not a plain number
            // leaves the count at 0.
            string cnt = RunPowerShellJson("@(Get-MpThreat -ErrorAction SilentlyContinue).Count", 8000, out pc, ct);
            int threats = 0;
            if (cnt == null) cnt = "";
            int.TryParse(cnt.Trim(), out threats);
            return new JObject { ["scan_exit_code"] = exitCode, ["detected_active_threats"] = threats, ["summary"] = o.Length > 600 ? o.Substring(0, 600) : o };
        }

        /// <summary>
        /// Tries the platform subfolders in descending name order and returns the first that holds
        /// MpCmdRun.exe. Otherwise it returns the fixed Program Files path if that file exists, or
        /// null.
        /// </summary>
        private static string FindMpCmdRunPath() {
            try {
                string platformDir = @"C:\ProgramData\Microsoft\Windows Defender\Platform";
                if (Directory.Exists(platformDir)) {
                    foreach (string dir in Directory.GetDirectories(platformDir).OrderByDescending(d => d)) {
                        string p = Path.Combine(dir, "MpCmdRun.exe");
                        if (File.Exists(p)) return p;
                    }
                }
            } catch { }
            string fallback = @"C:\Program Files\Windows Defender\MpCmdRun.exe";
            return File.Exists(fallback) ? fallback : null;
        }

        /// <summary>사용자 TEMP와 Windows\SoftwareDistribution\Download 에서 지울 수 있는(다른 프로세스가 잠그지 않은) 파일만 지운다.</summary>
        static JObject RunClearTemp() {
            long fileCount = 0;
            long freedBytes = 0;
            // GetFullPath plus TrimEnd and one appended backslash give a prefix that ends in
            // exactly one separator. Each root is its own prefix, so the recursion never walks
            // from one root into the other; counts and bytes accumulate across both.
            string tempPath = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + "\\";
            CleanDirectoryUnlockedOnly(tempPath, tempPath, ref fileCount, ref freedBytes);
            string sdPath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SoftwareDistribution", "Download")).TrimEnd('\\') + "\\";
            if (Directory.Exists(sdPath)) CleanDirectoryUnlockedOnly(sdPath, sdPath, ref fileCount, ref freedBytes);
            return new JObject { ["deleted_files"] = fileCount, ["freed_mb"] = Math.Round(freedBytes / 1048576.0, 2) };
        }

        /// <summary>
        /// Deletes every file it can under currentDir, depth first, then removes subfolders that
        /// ended up empty. Files that are locked or denied throw and are skipped, so only unlocked
        /// files go.
        /// </summary>
        private static void CleanDirectoryUnlockedOnly(string rootPrefix, string currentDir, ref long deletedFiles, ref long freedBytes) {
            try {
                // Example: "C:\Temp" normalizes to "C:\Temp\", which a folder such as "C:\Temp2\"
                // does not start with.
                string full = Path.GetFullPath(currentDir).TrimEnd('\\') + "\\";
                // A folder whose path lies outside the root is not cleaned; links are skipped below,
                // since the full path does not resolve them.
                if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) return; // 경로 탈출 방지
                foreach (string f in Directory.GetFiles(currentDir)) {
                    try {
                        FileInfo fi = new FileInfo(f);
                        // The size is read before the delete, and freedBytes grows only after
                        // File.Delete succeeds.
                        long len = fi.Exists ? fi.Length : 0;
                        File.Delete(f);
                        deletedFiles++; freedBytes += len;
                    } catch { }
                }
                foreach (string d in Directory.GetDirectories(currentDir)) {
                    if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; // 정션·심볼릭 링크는 따라가지 않는다
                    CleanDirectoryUnlockedOnly(rootPrefix, d, ref deletedFiles, ref freedBytes);
                    // Delete(d, false) only removes an empty folder; a folder still holding locked
                    // files stays.
                    try { if (Directory.GetFiles(d).Length == 0 && Directory.GetDirectories(d).Length == 0) Directory.Delete(d, false); } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// 지정 사이트의 알림 설정을 content_settings 에서 setting=2(차단)으로 변경한다.
        /// 브라우저가 열려 있으면 저장 경쟁이 일어나므로 거부하고, 변경 전 .ai_repair_bak_<timestamp> 백업을 만든다.
        /// </summary>
        static JObject RunBrowserNotifyRevoke(JObject args, out int exitCode) {
            // Needs a non-empty sites array. Blank entries are dropped, and the rest are compared
            // without case.
            exitCode = 0;
            JArray sites = args["sites"] as JArray;
            if (sites == null || sites.Count == 0) { exitCode = 1; return new JObject { ["error"] = "sites_required" }; }
            HashSet<string> targets = new HashSet<string>(sites.Select(x => ((string)x ?? "").Trim()).Where(x => !string.IsNullOrEmpty(x)), StringComparer.OrdinalIgnoreCase);
            // browser defaults to both. A value other than chrome, edge or both selects no file
            // and returns empty results.
            string browser = (((string)args["browser"]) ?? "both").Trim().ToLowerInvariant();
            bool wantChrome = (browser == "chrome" || browser == "both");
            bool wantEdge = (browser == "edge" || browser == "both");
            List<string> running = new List<string>();
            if (wantChrome) { Process[] p = Process.GetProcessesByName("chrome"); if (p.Length > 0) running.Add("chrome"); foreach (var x in p) x.Dispose(); }
            if (wantEdge) { Process[] p = Process.GetProcessesByName("msedge"); if (p.Length > 0) running.Add("msedge"); foreach (var x in p) x.Dispose(); }
            // If any selected browser is running, nothing is written.
            if (running.Count > 0) {
                exitCode = 1;
                return new JObject { ["error"] = "browser_must_be_closed", ["running_browsers"] = new JArray(running), ["message"] = "Target browser is currently open; close it first so notification permissions are saved cleanly." };
            }
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            JArray results = new JArray();
            List<Tuple<string, string>> files = new List<Tuple<string, string>>();
            if (wantChrome) files.Add(Tuple.Create("chrome", Path.Combine(local, @"Google\Chrome\User Data\Default\Preferences")));
            if (wantEdge) files.Add(Tuple.Create("edge", Path.Combine(local, @"Microsoft\Edge\User Data\Default\Preferences")));
            foreach (var f in files) {
                if (!File.Exists(f.Item2)) continue;
                try {
                    string text = File.ReadAllText(f.Item2, Encoding.UTF8);
                    JObject root = JObject.Parse(text);
                    JObject notifs = root.SelectToken("profile.content_settings.exceptions.notifications") as JObject;
                    if (notifs == null) continue;
                    JArray revoked = new JArray();
                    foreach (JProperty prop in notifs.Properties().ToList()) {
                        if (!targets.Contains(prop.Name) && !targets.Any(t => prop.Name.StartsWith(t, StringComparison.OrdinalIgnoreCase))) continue;
                        JObject host = prop.Value as JObject;
                        if (host == null) continue;
                        host["setting"] = 2;
                        revoked.Add(prop.Name);
                    }
                    // The file is touched only when something was revoked. The backup is copied
                    // first with a timestamped suffix, then the new JSON is written as UTF-8
                    // without a byte order mark.
                    if (revoked.Count > 0) {
                        string backup = f.Item2 + ".ai_repair_bak_" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                        File.Copy(f.Item2, backup, true);
                        File.WriteAllText(f.Item2, root.ToString(Formatting.None), new UTF8Encoding(false));
                        results.Add(new JObject { ["browser"] = f.Item1, ["backup_created"] = true, ["revoked_sites"] = revoked });
                    }
                } catch (Exception ex) {
                    // A failure for one browser is recorded in its own entry, and the other
                    // browser is still processed.
                    results.Add(new JObject { ["browser"] = f.Item1, ["error"] = ex.Message });
                }
            }
            return new JObject { ["results"] = results };
        }

        /// <summary>/safe 모드로 Office 앱 실행 — 추가기능 없이 시작시켜 "앱이 켜지는지"로 원인 범위를 좁힌다(설정은 변경 안 함).</summary>
        static JObject RunOfficeSafeStart(JObject args, out int exitCode) {
            exitCode = 0;
            // Only the keys excel, winword and powerpnt are accepted; anything else, such as
            // "word", returns 403.
            string app = (((string)args["app"]) ?? "").Trim().ToLowerInvariant();
            string exe;
            switch (app) {
                case "excel": exe = "excel.exe"; break;
                case "winword": exe = "winword.exe"; break;
                case "powerpnt": exe = "powerpnt.exe"; break;
                default: exitCode = 403; return new JObject { ["error"] = "unsupported_office_app", ["app"] = app };
            }
            string path = ResolveAppPath(exe);
            // A missing registration, or a registered path whose file is gone, yields exit code 1.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { exitCode = 1; return new JObject { ["error"] = "office_executable_not_found", ["exe"] = exe }; }
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = path;
            psi.Arguments = "/safe";
            // UseShellExecute starts the app as a normal desktop program. The method does not
            // wait, and launched only says whether Process.Start returned an object.
            psi.UseShellExecute = true;
            using (Process p = Process.Start(psi)) {
                return new JObject { ["launched"] = (p != null), ["app"] = app, ["mode"] = "/safe" };
            }
        }

        /// <summary>
        /// Looks up the App Paths registration in the 64-bit view, then the 32-bit view. It returns
        /// the default value, with surrounding quotes removed, when that file exists.
        /// </summary>
        private static string ResolveAppPath(string exeName) {
            foreach (RegistryView v in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                try {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, v))
                    using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName, false)) {
                        if (key != null) {
                            string def = (Convert.ToString(key.GetValue("", "")) ?? "").Trim().Trim('"');
                            if (!string.IsNullOrEmpty(def) && File.Exists(def)) return def;
                        }
                    }
                } catch { }
            }
            return null;
        }

        /// <summary>DISM RestoreHealth — 손상된 시스템 이미지 복구(고위험 · 관리자 권한)</summary>
        static JObject RunDismRestoreHealth(CancellationToken ct, out int exitCode) {
            // DISM gets 600,000 ms (10 minutes), and /NoRestart keeps it from restarting the PC.
            // The last 4000 characters of output are kept.
            string o = RunHiddenCmd(AiGlobals.SysTool("dism.exe"), "/Online /Cleanup-Image /RestoreHealth /NoRestart", 600000, out exitCode, ct);
            return new JObject { ["exit_code"] = exitCode, ["output"] = o.Length > 4000 ? o.Substring(o.Length - 4000) : o };
        }

        /// <summary>
        /// winget 으로 사전 검증된 패키지만 재설치(강제 덮어쓰기 — 고위험, 관리자 권한).
        /// 임의 패키지명 실행 금지: 서버가 보내더라도 아래 화이트리스트 밖이면 거부.
        /// </summary>
        static readonly HashSet<string> AllowedWingetPackages = new HashSet<string>(StringComparer.Ordinal) {
            "Microsoft.VCRedist.2015+.x64", "Microsoft.VCRedist.2015+.x86",
            "Microsoft.DotNet.DesktopRuntime.6", "Microsoft.DotNet.DesktopRuntime.8",
            "Microsoft.Edge", "Google.Chrome"
        };

        /// <summary>
        /// Rejects any package id outside AllowedWingetPackages with 403. The match is exact and
        /// case-sensitive, so the id placed in the quoted command line below is always one of the
        /// fixed entries.
        /// </summary>
        static JObject RunWingetReinstall(JObject args, CancellationToken ct, out int exitCode) {
            exitCode = 0;
            string pkg = ((string)args["package_id"] ?? "").Trim();
            if (!AllowedWingetPackages.Contains(pkg)) {
                exitCode = 403;
                return new JObject { ["error"] = "package_not_in_allowlist", ["package_id"] = pkg };
            }
            string wingetExe = ResolveWingetPath();
            // Returns exit code 1 without running anything when no winget.exe is found.
            if (string.IsNullOrEmpty(wingetExe)) {
                exitCode = 1;
                return new JObject { ["error"] = "winget_not_installed" };
            }
            // --exact limits matching to that id, the two accept flags answer the agreement
            // prompts so a silent run can finish, and --force reinstalls over an existing install.
            // The run may take up to 300,000 ms, and the output keeps its last 3000 characters.
            string argsLine = string.Format("install --id \"{0}\" --exact --silent --accept-package-agreements --accept-source-agreements --force", pkg);
            string o = RunHiddenCmd(wingetExe, argsLine, 300000, out exitCode, ct, Encoding.UTF8);
            return new JObject { ["package_id"] = pkg, ["exit_code"] = exitCode, ["output"] = o.Length > 3000 ? o.Substring(o.Length - 3000) : o };
        }

        /// <summary>
        /// Prefers the per-user app execution alias. Otherwise it takes the first x64
        /// DesktopAppInstaller folder under WindowsApps, in descending name order, that contains
        /// winget.exe, and returns null when neither exists.
        /// </summary>
        private static string ResolveWingetPath() {
            try {
                string alias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\winget.exe");
                if (File.Exists(alias)) return alias;
            } catch { }
            try {
                string windowsApps = @"C:\Program Files\WindowsApps";
                if (Directory.Exists(windowsApps)) {
                    string p = Directory.GetDirectories(windowsApps, "Microsoft.DesktopAppInstaller_*x64*").OrderByDescending(d => d)
                        .Select(d => Path.Combine(d, "winget.exe")).FirstOrDefault(File.Exists);
                    if (!string.IsNullOrEmpty(p)) return p;
                }
            } catch { }
            return null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace Ikev2VPN.Common
{
    /// <summary>
    /// Защита DNS при IKEv2-туннеле.
    ///
    /// На время подключения DNS на всех физических адаптерах заменяется парой SAFE_DNS.
    /// Исходные настройки каждого адаптера сохраняются заранее (per-NIC записи NicOrig_).
    /// После отключения они восстанавливаются. Если восстановить не удалось, ставится
    /// отметка NicFail_.
    /// </summary>
    public static class DnsProtectionManager
    {
        // === Пользовательский снимок (HKCU) ===
        private const string REG_KEY = @"Software\IxsaTix";
        private const string REG_VAL_DNS_PROTECT = "DnsProtectEnabled";
        private const string REG_VAL_ORIG_DNS    = "OrigDnsMap";   // только совместимость: читаем старый снимок и удаляем его
        private const string SAFE_PAIR = "168.126.63.1,1.1.1.1"; // пара DNS, которую ставит защита
        private const string REC = "NicOrig_";   // per-адаптер запись исходного DNS
        private const string FAIL = "NicFail_";  // маркер неудачного восстановления DNS для адаптера
        private const string REG_VAL_DNS_WANTED = "DnsProtectWanted";  // desired-state: включена ли защита пользователем
        private const string BACKUP_V2 = "v2";   // маркер нового формата backup

        /// <summary> Состояние "защита применена" (метка в HKCU). </summary>
        public static bool IsProtectionEnabled
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_KEY, false))
                        if (key != null)
                        {
                            string val = key.GetValue(REG_VAL_DNS_PROTECT) as string;
                            return "True".Equals(val, StringComparison.OrdinalIgnoreCase);
                        }
                } catch { }
                return false;
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_KEY))
                        if (key != null)
                            key.SetValue(REG_VAL_DNS_PROTECT, value ? "True" : "False", RegistryValueKind.String);
                } catch { }
            }
        }

        /// <summary> Желаемое состояние защиты. Если оно ещё не задано, берётся метка IsProtectionEnabled. </summary>
        public static bool IsProtectionWanted
        {
            get
            {
                string v = GetRegistryString(REG_VAL_DNS_WANTED);
                // Before the wanted value is ever written, it falls back to the applied mark.
                if (string.IsNullOrEmpty(v)) return IsProtectionEnabled; // первый запуск новой версии
                return "True".Equals(v, StringComparison.OrdinalIgnoreCase);
            }
            set { SetRegistryString(REG_VAL_DNS_WANTED, value ? "True" : "False"); }
        }

        /// <summary> Есть per-NIC записи исходного DNS. </summary>
        public static bool HasMachineRecord()
        {
            return DnsGuard.Names().Any(n => n.StartsWith(REC));
        }

        /// <summary> Есть запись об ошибке восстановления DNS. </summary>
        public static bool HasRestoreFailure()
        {
            return DnsGuard.Names().Any(n => n.StartsWith(FAIL));
        }

        /// <summary> Снимок в ЛЮБОМ виде: метка защиты, старый user-backup или per-NIC запись. </summary>
        public static bool IsApplied
        {
            get { return IsProtectionEnabled || !String.IsNullOrEmpty(GetRegistryString(REG_VAL_ORIG_DNS)) || HasMachineRecord(); }
        }

        // ===========================================================
        //  ВКЛ / ВЫКЛ / СИНХРОНИЗАЦИЯ
        // ===========================================================

        public static bool Enable()
        {
            // The cross-process DnsGuard lock is taken before the in-process _sync, in the same
            // order as every other entry point.
            using (IDisposable gd = DnsGuard.TryLock(10000))
            {
                if (gd == null) { DnsGuard.Set("ProtectState", "busy - not applied"); return false; }
                lock (_sync) { EnableCore(); }
            }
            return true;
        }

        /// <summary> Откат DNS до исходного под блокировкой. false = таймаут блокировки. </summary>
        public static bool Disable()
        {
            using (IDisposable gd = DnsGuard.TryLock(10000))
            {
                if (gd == null) { DnsGuard.Set("ProtectState", "busy - not restored"); return false; }
                lock (_sync) { DisableCore(); }
            }
            return true;
        }

        /// <summary>
        /// Политика сервера:
        ///   off  — защита выключена сервером: если применена — восстановить и запретить вкл.
        ///   пусто — "user".
        /// </summary>
        public static void ApplyServerPolicy(string policy)
        {
            try
            {
                // An empty policy means "user". Other values are trimmed and lower-cased, so "OFF
                // " matches "off".
                Global.dnsProtectPolicy = string.IsNullOrEmpty(policy) ? "user" : policy.Trim().ToLowerInvariant();
                if (Global.dnsProtectPolicy == "off")
                    IsProtectionWanted = false;
                if (Global.dnsProtectPolicy == "off" && IsApplied)
                    System.Threading.Tasks.Task.Run(() => Disable()); // откат под блокировкой без зависания UI
            } catch { }
        }

        /// <summary> Сводное состояние DNS Protection для индикатора. </summary>
        public static Status CurrentStatus()
        {
            bool wanted = IsProtectionWanted && Global.dnsProtectPolicy != "off";
            // A restore failure is shown unless protection is wanted and connected again, because
            // in that state EnableCore owns the adapters.
            if (HasRestoreFailure() && !(wanted && Global.IsConnected)) return Status.RestoreFailed;
            if (!Global.IsConnected && IsApplied) return Status.RestorePending;
            if (!wanted) return Status.Off;
            if (!Global.IsConnected) return Status.WaitingForConnection;
            int t = _lastTargets, a = _lastApplied;
            // Example: 3 targets with 2 applied gives Partial. 0 targets always gives Failed, even
            // with 0 applied.
            return t > 0 && a == t ? Status.Applied : (a > 0 ? Status.Partial : Status.Failed);
        }

        /// <summary> Приводит DNS к нужному состоянию (желаемое состояние, политика сервера, подключение):
        /// при подключении и включённой защите — применить, иначе — откатить снимок, если он есть. </summary>
        public static void SyncWithConnection()
        {
            try
            {
                // Серверная политика off — защита ВЫКЛЮЧЕНА всегда.
                using (IDisposable gd = DnsGuard.TryLock(10000))
                {
                    // When the lock is busy, nothing is changed. Only ProtectState records the
                    // skip, plus a pending restore if a snapshot is left while disconnected.
                    if (gd == null) { DnsGuard.Set("ProtectState", "busy - no change" + (IsApplied && !Global.IsConnected ? " (restore pending)" : "")); return; }
                    lock (_sync)
                {
                    // Protection is applied only when it is wanted, the server policy is not
                    // "off", and the tunnel is up. In every other case an existing snapshot is
                    // rolled back.
                    if (IsProtectionWanted && Global.dnsProtectPolicy != "off" && Global.IsConnected) EnableCore();
                    else if (IsApplied) DisableCore();
                    else { _lastTargets = 0; _lastApplied = 0; }
                }
                }
            } catch { }
        }


        // ===== WMI NIC DNS API =====

        /// <summary> Физические адаптеры из Win32_NetworkAdapterConfiguration. ipEnabledOnly=false возвращает все с SettingID. </summary>
        private static List<ManagementObject> PhysicalAdapters(bool ipEnabledOnly)
        {
            List<ManagementObject> list = new List<ManagementObject>();
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "SELECT * FROM Win32_NetworkAdapterConfiguration" + (ipEnabledOnly ? " WHERE IPEnabled = TRUE" : "")))
            using (ManagementObjectCollection all = s.Get())
            foreach (ManagementObject mo in all)
            {
                string desc = (mo["Description"] as string) ?? "";
                if (IsVirtualOrVpn(desc) || String.IsNullOrEmpty(mo["SettingID"] as string)) { mo.Dispose(); continue; }
                list.Add(mo);
            }
            return list;
        }

        /// <summary> WMI SetDNSServerSearchOrder: DHCP = null. 0=ok, 1=ok(reboot), 99=нет результата, 98=исключение. </summary>
        private static uint SetDns(ManagementObject mo, string[] servers)
        {
            try
            {
                using (ManagementBaseObject p = mo.GetMethodParameters("SetDNSServerSearchOrder"))
                {
                    // A null array clears the static list, so the adapter gets DNS from DHCP
                    // again.
                    p["DNSServerSearchOrder"] = servers;
                    ManagementBaseObject o = mo.InvokeMethod("SetDNSServerSearchOrder", p, null);
                    // 99 means WMI returned no result object, and 98 means an exception. Callers
                    // treat only 0 and 1 as success.
                    return o == null ? 99u : Convert.ToUInt32(o["ReturnValue"]);
                }
            } catch { return 98u; }
        }

        // === Включить: для каждого физического адаптера сохраняем исходный DNS ДО замены ===
        private static void EnableCore()
        {
            int targets = 0, applied = 0;
            try
            {
                foreach (ManagementObject mo in PhysicalAdapters(true)) using (mo)
                {
                    targets++;
                    string sid = mo["SettingID"] as string;
                    string enforced = DnsGuard.ReadNicNameServer(sid); // текущий NameServer адаптера
                    if (enforced == null) continue;
                    if (enforced == SAFE_PAIR)
                    {
                        // An adapter that already carries SAFE_PAIR counts as applied only if it
                        // has a record. A new record gets "unknown", because the original value is
                        // no longer readable, and restore later drops it without touching DNS.
                        if (DnsGuard.Get(REC + sid) != null || DnsGuard.Set(REC + sid, "unknown")) applied++;
                        continue;
                    }
                    // The original is stored before SetDns, so a crash between the two steps still
                    // leaves a record to restore from. If the store fails, the adapter is skipped
                    // and left unchanged. An empty NameServer is stored as "auto", which restore
                    // turns into servers = null (DHCP).
                    if (!DnsGuard.Set(REC + sid, enforced.Length == 0 ? "auto" : "list:" + enforced)) continue;
                    // Only the first two SAFE_DNS entries are set. This matches SAFE_PAIR, so the
                    // read-back check can compare against that string.
                    uint rv = SetDns(mo, new[] { SAFE_DNS[0], SAFE_DNS[1] });
                    // Success needs an accepted return code and a read-back equal to SAFE_PAIR.
                    // Return code 1 (reboot needed) also counts.
                    if ((rv == 0 || rv == 1) && DnsGuard.ReadNicNameServer(sid) == SAFE_PAIR) { applied++; continue; }
                    Trace.WriteLine("SetSafeDns rv=" + rv + " on " + sid);
                }
                FlushDns();
            }
            catch (Exception ex) { Trace.WriteLine("DnsProtection Enable error: " + ex.Message); }
            _lastTargets = targets; _lastApplied = applied;
            // The enabled mark follows whether any NicOrig_ record exists, not whether this pass
            // succeeded.
            IsProtectionEnabled = HasMachineRecord();
            DnsGuard.Set("ProtectState", targets > 0 && applied == targets ? "applied " + applied + "/" + targets
                : (applied > 0 ? "partial " + applied + "/" + targets : "apply-failed 0/" + targets));
        }

        // === Выключить: для ВСЕХ сохранённых записей; запись удаляется только при подтверждённом восстановлении ===
        private static void DisableCore()
        {
            int failed = 0;
            try
            {
                HashSet<string> handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                failed = RestoreFromMachineBackup(handled);  // per-NIC записи
                // Runs after the per-NIC step so that adapters already in handled are not restored
                // twice from the old snapshot.
                RestoreLegacyUserBackup(handled);            // старый HKCU OrigDnsMap
                FlushDns();
            }
            catch (Exception ex) { Trace.WriteLine("DnsProtection Disable error: " + ex.Message); }
            _lastTargets = 0; _lastApplied = 0;
            // Records are kept for absent or failed adapters, so the mark stays True while any
            // NicOrig_ record remains.
            IsProtectionEnabled = HasMachineRecord();
            DnsGuard.Set("ProtectState", failed > 0 ? "restore-failed(" + failed + ")"
                : (HasMachineRecord() ? "off (adapter absent, kept)" : "off"));
        }

        /// <summary> Восстанавливает DNS по per-NIC записям. Общий код для Disable() и self-healing.
        /// handled — сюда добавляются адаптеры, обработанные этим шагом (шаг HKCU их пропускает).
        /// Возвращает число адаптеров, которые не удалось восстановить. Записи отсутствующих адаптеров остаются.
        /// Также удаляет устаревшие записи NicSet_. </summary>
        public static int RestoreFromMachineBackup(HashSet<string> handled)
        {
            int failed = 0;
            try
            {
                // Устаревшие записи NicSet_ больше не нужны.
                foreach (string dn in DnsGuard.Names().Where(x => x.StartsWith("NicSet_")).ToList()) DnsGuard.Delete(dn);
                List<string> names = DnsGuard.Names().Where(x => x.StartsWith(REC)).Select(x => x.Substring(REC.Length)).ToList();
                if (names.Count == 0) return 0;
                Dictionary<string, ManagementObject> byId = new Dictionary<string, ManagementObject>(StringComparer.OrdinalIgnoreCase);
                foreach (ManagementObject mo in PhysicalAdapters(false)) byId[(string)mo["SettingID"]] = mo;
                foreach (string sid in names)
                {
                    string current = DnsGuard.ReadNicNameServer(sid);
                    string orig = DnsGuard.Get(REC + sid) ?? "unknown";
                    // A placeholder record on an adapter still set to SAFE_PAIR has nothing to
                    // restore, so it is dropped and SAFE_PAIR stays in place.
                    if (current == SAFE_PAIR && orig == "unknown") { DnsGuard.Delete(REC + sid); DnsGuard.Delete(FAIL + sid); continue; }
                    // Marking the adapter as handled before the presence check means the HKCU step
                    // also skips an adapter whose record is kept only because the adapter is
                    // absent right now.
                    if (handled != null) handled.Add(sid);
                    ManagementObject mo;
                    // A null NameServer or an adapter missing from WMI keeps the record, so a
                    // later run can restore the adapter once it is back.
                    if (current == null || !byId.TryGetValue(sid, out mo)) continue; // адаптера нет: запись остаётся
                    // If the adapter no longer carries SAFE_PAIR, its DNS was changed elsewhere
                    // since protection, so the record is dropped without overwriting that change.
                    if (current != SAFE_PAIR) { DnsGuard.Delete(REC + sid); DnsGuard.Delete(FAIL + sid); continue; }
                    // A record other than "list:..." ("auto", "unknown") restores to DHCP: servers
                    // stays null, and expected is "", the NameServer DHCP leaves.
                    string[] servers = null; string expected = "";
                    if (orig.StartsWith("list:"))
                    {
                        expected = DnsGuard.NormalizeList(orig.Substring(5));
                        servers = expected.Split(',');
                    }
                    uint rv = SetDns(mo, servers);
                    // The record is deleted only after the read-back matches. Otherwise a NicFail_
                    // mark is written and the record is kept for a retry.
                    if ((rv == 0 || rv == 1) && DnsGuard.ReadNicNameServer(sid) == expected)
                    { DnsGuard.Delete(REC + sid); DnsGuard.Delete(FAIL + sid); continue; }
                    failed++;
                    DnsGuard.Set(FAIL + sid, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " rv=" + rv);
                }
                foreach (ManagementObject mo in byId.Values) mo.Dispose();
            }
            catch { failed++; }
            return failed;
        }

        /// <summary> Совместимость со старым снимком HKCU OrigDnsMap. Восстанавливает DNS адаптеров,
        /// у которых стоит SAFE_PAIR, и убирает из снимка обработанные записи.
        /// handled = адаптеры, уже обработанные шагом NicOrig_. </summary>
        private static void RestoreLegacyUserBackup(HashSet<string> handled)
        {
            try
            {
                string packed = GetRegistryString(REG_VAL_ORIG_DNS);
                if (String.IsNullOrEmpty(packed)) return;
                Dictionary<string, string> orig = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                bool v2 = false;
                foreach (string item in packed.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The "v2" marker changes how DHCP adapters are handled: only v2 snapshots
                    // restore a static list onto a DHCP-enabled adapter.
                    if (item.Trim() == BACKUP_V2) { v2 = true; continue; } // маркер формата, не пара SID=servers
                    int idx = item.IndexOf('=');
                    if (idx > 0) orig[item.Substring(0, idx).Trim()] = item.Substring(idx + 1).Trim();
                }

                HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ManagementObject mo in PhysicalAdapters(true)) using (mo)
                {
                    string sid = mo["SettingID"] as string ?? "";
                    // Adapters already handled, or no longer on SAFE_PAIR, count as done, so their
                    // old entries are dropped from the snapshot.
                    if (handled.Contains(sid) || DnsGuard.ReadNicNameServer(sid) != SAFE_PAIR) { done.Add(sid); continue; }
                    bool dhcp = Convert.ToBoolean(mo["DHCPEnabled"] ?? false);
                    string servers;
                    bool hasOrig = orig.TryGetValue(sid, out servers) && !String.IsNullOrEmpty(servers);
                    bool isList = hasOrig && !servers.Equals("DHCP", StringComparison.OrdinalIgnoreCase) && !servers.Equals("NONE", StringComparison.OrdinalIgnoreCase);
                    string[] assign = null; bool known = true;
                    if (dhcp) { if (v2 && isList) assign = servers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
                    else if (isList) assign = servers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    else if (!(v2 && hasOrig && servers.Equals("NONE", StringComparison.OrdinalIgnoreCase))) known = false;
                    if (!known) { done.Add(sid); continue; }
                    uint rvH = SetDns(mo, assign);
                    if (rvH == 0 || rvH == 1) done.Add(sid);
                }

                // В снимке остаются только необработанные адаптеры, которые есть в
                // Win32_NetworkAdapterConfiguration.
                HashSet<string> config = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try { foreach (ManagementObject mo in PhysicalAdapters(false)) using (mo) config.Add((string)mo["SettingID"]); } catch { }
                List<string> keep = new List<string>();
                foreach (KeyValuePair<string, string> kv in orig)
                    if (!done.Contains(kv.Key) && config.Contains(kv.Key)) keep.Add(kv.Key + "=" + kv.Value);
                if (keep.Count == 0) { DeleteRegistryValue(REG_VAL_ORIG_DNS); return; }
                if (v2) keep.Insert(0, BACKUP_V2);
                SetRegistryString(REG_VAL_ORIG_DNS, String.Join("|", keep));
            }
            catch (Exception ex) { Trace.WriteLine("RestoreLegacyUserBackup error: " + ex.Message); }
        }


        /// <summary> Self-healing: ни приложения, ни VPN-туннеля нет, но остались записи NicOrig_ ->
        /// восстановить DNS. 0 = ок/нечего делать, 1 = ошибка восстановления, 2 = состояние неизвестно или занято. </summary>
        public static int HealLeftoverWhenAppClosed()
        {
            try
            {
                if (!HasMachineRecord()) return 0;
                // null means the tunnel state cannot be determined, so healing is deferred (2)
                // rather than risk undoing active protection.
                bool? tunnel = DnsGuard.IsTunnelAlive(Global.APP_NAME);
                if (tunnel == null) return 2;
                if (tunnel == true) return 0;
                // A running app that has not reported AppConnected="0" is treated as still owning
                // the DNS, so no healing happens.
                if (DnsGuard.IsAppAlive() && DnsGuard.Get("AppConnected") != "0") return 0;
                int failed;
                using (IDisposable gd = DnsGuard.TryLock(10000)) { if (gd == null) return 2; lock (_sync) { failed = RestoreFromMachineBackup(new HashSet<string>(StringComparer.OrdinalIgnoreCase)); } }
                DnsGuard.Set("ProtectState", failed > 0 ? "restore-failed(" + failed + ")" : "off (healed)");
                FlushDns();
                return failed > 0 ? 1 : 0;
            }
            catch { return 1; }
        }

        /// <summary> При запуске: откатывает оставшийся снимок (ожидание до 15 с). </summary>
        public static void HealLeftoverOnStartup()
        {
            try
            {
                // Желаемое состояние ещё не задано — переносим его из старой метки.
                if (String.IsNullOrEmpty(GetRegistryString(REG_VAL_DNS_WANTED))) IsProtectionWanted = IsProtectionEnabled;
                if (!IsApplied) return;
                // Waits at most 15 s. Disable itself waits up to 10 s for the lock, and startup
                // continues even if the restore is still running.
                System.Threading.Tasks.Task.Run(() => Disable()).Wait(15000);
            } catch { }
        }

        public static void FlushDns()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("ipconfig", "/flushdns");
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi)) p.WaitForExit(3000);
            }
            catch { }
        }

        private static bool IsVirtualOrVpn(string desc)
        {
            // An adapter with no description is treated as virtual and never touched.
            if (String.IsNullOrEmpty(desc)) return true;
            string d = desc.ToLowerInvariant();
            // Substring matching on the description. "tap" and "tun" also exclude any adapter
            // whose name merely contains those letters.
            return d.Contains("virtual") || d.Contains("vmware") || d.Contains("vbox")
                || d.Contains("hyper-v") || d.Contains("loopback") || d.Contains("pseudo")
                || d.Contains("tap") || d.Contains("tun") || d.Contains("wintun")
                || d.Contains("wan miniport") || d.Contains("bluetooth") || d.Contains("teredo") || d.Contains("isatap")
                || d.Contains("sing-tun") || d.Contains("uto tunnel");
        }

        public static readonly string[] SAFE_DNS = new[] { "168.126.63.1", "1.1.1.1", "8.8.8.8" };

        private static readonly object _sync = new object();
        private static volatile int _lastTargets = 0;
        private static volatile int _lastApplied = 0;

        private static string GetRegistryString(string name)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_KEY, false))
                    if (key != null) return key.GetValue(name) as string;
            } catch { }
            return null;
        }

        private static void SetRegistryString(string name, string val)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_KEY))
                    if (key != null) key.SetValue(name, val, RegistryValueKind.String);
            } catch { }
        }

        private static void DeleteRegistryValue(string name)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_KEY, true))
                    if (key != null) key.DeleteValue(name, false);
            } catch { }
        }

        public enum Status
        {
            Off = 0,
            WaitingForConnection = 1,
            Applied = 2,
            Partial = 3,
            Failed = 4,
            RestoreFailed = 5,
            RestorePending = 6
        }
    }
}

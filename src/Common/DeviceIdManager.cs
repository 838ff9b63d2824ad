/*
 * Produces one stable device identifier per machine and keeps copies of it so later runs get the
 * same value. GetOrCreateDeviceId checks an in-process cache first. It then tries the current-user
 * registry key, the local-machine key and a text file under the roaming application-data folder,
 * and takes the first value that passes IsValidFormat. A value found in the local-machine key or
 * the file is copied back to both registry hives. Only when every store misses does
 * DeriveFromHardware hash hardware identifiers into a new ID, which is then written to both hives
 * and the file.
 */
namespace Ikev2VPN.Common
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Text;

    public static class DeviceIdManager
    {
        /// <summary>
        /// Every ID built here starts with this prefix, and IsValidFormat rejects stored values
        /// without it, so changing it makes every previously saved ID fail the check.
        /// </summary>
        public const string OS_PREFIX = "windows_";
        /// <summary>
        /// The same relative path is opened under both HKCU and HKLM.
        /// </summary>
        private const string REG_KEY = @"Software\TitanVPN";
        private const string REG_VAL_DEVICE_ID = "DeviceId";

        /// <summary>
        /// Once set, no store is read again for the life of the process.
        /// </summary>
        private static string _cachedDeviceId;

        public static string GetOrCreateDeviceId(string username = "")
        {
            if (!string.IsNullOrEmpty(_cachedDeviceId)) return _cachedDeviceId;

            try
            {
                // A missing key gives null rather than an exception, so the null check covers a
                // first run; any exception is swallowed and the next store is tried.
                using (var k = Registry.CurrentUser.OpenSubKey(REG_KEY))
                {
                    if (k != null)
                    {
                        string id = k.GetValue(REG_VAL_DEVICE_ID) as string;
                        // An invalid stored value is ignored here, not overwritten; it is replaced
                        // only if the lookup falls through to hardware derivation.
                        if (!string.IsNullOrEmpty(id) && IsValidFormat(id))
                        {
                            _cachedDeviceId = id;
                            return _cachedDeviceId;
                        }
                    }
                }
            }
            catch { }

            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(REG_KEY))
                {
                    if (k != null)
                    {
                        string id = k.GetValue(REG_VAL_DEVICE_ID) as string;
                        if (!string.IsNullOrEmpty(id) && IsValidFormat(id))
                        {
                            _cachedDeviceId = id;
                            // Copies the HKLM value into HKCU as well, so a user profile that
                            // lacked it gets the same ID.
                            SaveToRegistry(id);
                            return _cachedDeviceId;
                        }
                    }
                }
            }
            catch { }

            try
            {
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TitanVPN", "device_id.txt");
                if (File.Exists(file))
                {
                    // Trim removes a trailing newline or spaces left by editing the file by hand.
                    string id = File.ReadAllText(file).Trim();
                    if (!string.IsNullOrEmpty(id) && IsValidFormat(id))
                    {
                        _cachedDeviceId = id;
                        SaveToRegistry(id);
                        return _cachedDeviceId;
                    }
                }
            }
            catch { }

            // Reached only when no store holds a valid ID; the same hardware inputs always hash to
            // the same ID, so clearing every store on one machine reproduces it.
            string derived = DeriveFromHardware();
            SaveToRegistry(derived);
            SaveToFile(derived);
            _cachedDeviceId = derived;
            return _cachedDeviceId;
        }

        /// <summary>
        /// Writes each hive independently; the HKLM write typically needs elevation, and its
        /// failure is swallowed without undoing the HKCU write.
        /// </summary>
        private static void SaveToRegistry(string id)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(REG_KEY))
                {
                    if (k != null) k.SetValue(REG_VAL_DEVICE_ID, id, RegistryValueKind.String);
                }
            }
            catch { }
            try
            {
                using (var k = Registry.LocalMachine.CreateSubKey(REG_KEY))
                {
                    if (k != null) k.SetValue(REG_VAL_DEVICE_ID, id, RegistryValueKind.String);
                }
            }
            catch { }
        }

        private static void SaveToFile(string id)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TitanVPN");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "device_id.txt"), id);
            }
            catch { }
        }

        /// <summary>
        /// Example: with UUID "ABCD1234-...", no usable board serial and MAC "001a2b3c4d5e", joined
        /// is "ABCD1234-...|001a2b3c4d5e", the prefix is "abcd1234", and the result is
        /// "windows_abcd1234_" plus 16 hex characters from the digest, 33 characters in all.
        /// </summary>
        private static string DeriveFromHardware()
        {
            string uuid = NormalizeIfBogus(ReadSmbiosUuid());
            string board = NormalizeIfBogus(ReadBaseBoardSerial());
            string mac = NormalizeIfBogus(ReadPrimaryMac());

            var parts = new List<string>();
            if (!string.IsNullOrEmpty(uuid)) parts.Add(uuid);
            if (!string.IsNullOrEmpty(board)) parts.Add(board);
            if (!string.IsNullOrEmpty(mac)) parts.Add(mac);

            string machineGuid = "";
            // machineGuid stays empty whenever any hardware source was found, so PickPrefix sees
            // it only in this fallback case. With no machine GUID either, every PickPrefix source
            // is empty and the prefix becomes "00000000".
            if (parts.Count == 0)
            {
                machineGuid = NormalizeIfBogus(ReadMachineGuid());
                if (!string.IsNullOrEmpty(machineGuid))
                    parts.Add(machineGuid);
                else
                    parts.Add("nohwid_" + Environment.MachineName);
            }

            string joined = string.Join("|", parts);
            string prefix = PickPrefix(uuid, board, mac, machineGuid);
            string hash;
            using (var sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
                var sb = new StringBuilder(16);
                // Only the first 8 of the 32 digest bytes are kept, giving 16 lowercase hex
                // characters.
                for (int i = 0; i < 8; i++)
                    sb.Append(digest[i].ToString("x2"));
                hash = sb.ToString();
            }
            return OS_PREFIX + prefix + "_" + hash;
        }

        /// <summary>
        /// Returns the first source, in argument order, that still has at least eight hex digits
        /// after every other character is dropped. For example, "XY12-ZZ" keeps only "12", which is
        /// too short, so the next source is tried.
        /// </summary>
        private static string PickPrefix(params string[] sources)
        {
            foreach (var s in sources)
            {
                if (string.IsNullOrEmpty(s)) continue;
                string hex = new string(s.ToLowerInvariant()
                    .Where(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                    .ToArray());
                if (hex.Length >= 8) return hex.Substring(0, 8);
            }
            return "00000000";
        }

        /// <summary>
        /// Maps firmware placeholder values to empty so they count as missing. The match ignores
        /// case after trimming; other values come back trimmed with their case kept, so the hash
        /// input keeps the original casing.
        /// </summary>
        private static string NormalizeIfBogus(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            string t = v.Trim();
            if (t.Length == 0) return "";
            string lower = t.ToLowerInvariant();
            string[] bogus =
            {
                "default string", "to be filled by o.e.m.", "to be filled by o.e.m", "none", "unknown",
                "system serial number", "not specified",
                "00000000-0000-0000-0000-000000000000", "ffffffff-ffff-ffff-ffff-ffffffffffff",
                "0", "00", "000", "0000"
            };
            foreach (var b in bogus)
            {
                if (lower == b) return "";
            }
            return t;
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same key as a
                // 64-bit one.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (k != null)
                    {
                        string g = k.GetValue("MachineGuid") as string;
                        if (!string.IsNullOrEmpty(g)) return g.Trim();
                    }
                }
            }
            catch { }
            return "";
        }

        private static string ReadSmbiosUuid()
        {
            try
            {
                // Takes the first non-empty UUID; each object is disposed in finally, including on
                // the early return.
                using (var mos = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        try
                        {
                            string v = (mo["UUID"] as string ?? "").Trim();
                            if (!string.IsNullOrEmpty(v)) return v;
                        }
                        finally { mo.Dispose(); }
                    }
                }
            }
            catch { }
            return "";
        }

        private static string ReadBaseBoardSerial()
        {
            try
            {
                using (var mos = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        try
                        {
                            string v = (mo["SerialNumber"] as string ?? "").Trim();
                            if (!string.IsNullOrEmpty(v)) return v;
                        }
                        finally { mo.Dispose(); }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Matched as substrings of the lowercased adapter description, so short words such as
        /// "tap" or "tun" exclude any description that contains them anywhere.
        /// </summary>
        private static readonly string[] VirtualAdapterWords =
        {
            "virtual", "vmware", "vbox", "hyper-v", "loopback", "pseudo",
            "tap", "tun", "wintun", "bluetooth", "teredo", "isatap"
        };

        /// <summary>
        /// Bit 0 of the first byte marks a multicast address and bit 1 a locally administered one.
        /// Both are rejected, as are all-zero addresses and addresses shorter than six bytes.
        /// </summary>
        private static bool IsPhysicalCandidate(NetworkInterface ni)
        {
            string desc = (ni.Description ?? "").ToLowerInvariant();
            if (VirtualAdapterWords.Any(w => desc.Contains(w))) return false;
            PhysicalAddress pa = ni.GetPhysicalAddress();
            if (pa == null) return false;
            byte[] bytes = pa.GetAddressBytes();
            if (bytes == null || bytes.Length < 6) return false;
            if (bytes.All(b => b == 0)) return false;
            if ((bytes[0] & 1) != 0) return false;
            if ((bytes[0] & 2) != 0) return false;
            return true;
        }

        private static string ReadPrimaryMac()
        {
            try
            {
                // Wired adapters sort ahead of wireless ones, then by name, and link status is not
                // checked. The pick therefore stays fixed while the adapter set is unchanged, e.g.
                // a wired adapter wins even when only Wi-Fi is connected.
                var candidates = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                             || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
                             || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    .Where(IsPhysicalCandidate)
                    .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 0)
                    .ThenBy(n => n.Name)
                    .ToList();
                if (candidates.Count == 0) return "";
                // Each byte becomes two lowercase hex digits, so a six-byte address gives 12
                // characters with no separators.
                byte[] bytes = candidates[0].GetPhysicalAddress().GetAddressBytes();
                var sb = new StringBuilder(12);
                foreach (byte b in bytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Checks only the prefix and a length of 16 to 64. Derived IDs are always 33 characters,
        /// so values with other lengths inside that range are also accepted.
        /// </summary>
        private static bool IsValidFormat(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            if (!id.StartsWith(OS_PREFIX, StringComparison.Ordinal)) return false;
            return id.Length >= 16 && id.Length <= 64;
        }
    }
}

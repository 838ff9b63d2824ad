/*
 * Reads and changes the Windows IPv4 route table through the IP Helper API, and finds a TAP
 * adapter by its GUID. Read copies the native table into OvpnRouteRow values. Add and Delete pass
 * one row straight to the system and return its result code. Best asks which route the system
 * would pick for a destination. Tap builds an OvpnTap from the adapter's index, state and IPv4
 * address/mask pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Ikev2VPN.Common
{
    internal sealed class NativeOvpnRouteTable : IOvpnRouteTable
    {
        [DllImport("iphlpapi.dll")] static extern uint GetIpForwardTable(IntPtr table, ref uint size, [MarshalAs(UnmanagedType.Bool)] bool order);
        [DllImport("iphlpapi.dll")] static extern uint CreateIpForwardEntry(ref OvpnRouteRow row);
        [DllImport("iphlpapi.dll")] static extern uint DeleteIpForwardEntry(ref OvpnRouteRow row);
        [DllImport("iphlpapi.dll")] static extern uint GetBestRoute(uint destination, uint source, out OvpnRouteRow row);

        public List<OvpnRouteRow> Read()
        {
            uint size = 0;
            // A first call with no buffer reports the size it needs; 122 is the Win32
            // insufficient-buffer code and is expected here.
            uint code = GetIpForwardTable(IntPtr.Zero, ref size, false);
            if (code != 122 && code != 0) throw new InvalidOperationException("Route query failed: " + code);
            // The table can grow between the size query and the read. A read that returns 122
            // again retries with the new size, up to three times before throwing.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // The size must hold at least the 4-byte count and is capped at 8 MiB before
                // anything is allocated.
                if (size < 4 || size > 8 * 1024 * 1024) throw new InvalidOperationException("Invalid route table size");
                uint allocated = size;
                IntPtr buffer = Marshal.AllocHGlobal(checked((int)allocated));
                try
                {
                    code = GetIpForwardTable(buffer, ref size, false);
                    if (code == 122) continue;
                    if (code != 0) throw new InvalidOperationException("Route query failed: " + code);
                    // The buffer holds a 32-bit row count followed by fixed-size rows. The count
                    // is checked against the allocated size so that no row is read past the
                    // buffer.
                    int count = Marshal.ReadInt32(buffer);
                    int rowSize = Marshal.SizeOf(typeof(OvpnRouteRow));
                    if (count < 0 || 4 + (long)count * rowSize > allocated) throw new InvalidOperationException("Invalid route table");
                    var rows = new List<OvpnRouteRow>(count);
                    // Row i starts at byte 4 + i × rowSize, and each row is copied out before
                    // finally frees the buffer.
                    for (int i = 0; i < count; i++) rows.Add((OvpnRouteRow)Marshal.PtrToStructure(IntPtr.Add(buffer, 4 + i * rowSize), typeof(OvpnRouteRow)));
                    return rows;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            throw new InvalidOperationException("Route table changed during query");
        }

        public uint Add(OvpnRouteRow row) { return CreateIpForwardEntry(ref row); }
        public uint Delete(OvpnRouteRow row) { return DeleteIpForwardEntry(ref row); }
        public OvpnRouteRow Best(uint destination)
        {
            OvpnRouteRow row;
            // A source of 0 leaves the source address to the system; any nonzero code throws
            // rather than returning the row.
            uint code = GetBestRoute(destination, 0, out row);
            if (code != 0) throw new InvalidOperationException("Selected route query failed: " + code);
            return row;
        }

        public OvpnTap Tap(string guid)
        {
            Guid wanted;
            if (!Guid.TryParse(guid, out wanted)) return null;
            // Adapter ids that are not GUIDs are skipped, and exactly one match is required,
            // otherwise the result is null.
            NetworkInterface[] matches = NetworkInterface.GetAllNetworkInterfaces().Where(n => { Guid id; return Guid.TryParse(n.Id, out id) && id == wanted; }).ToArray();
            if (matches.Length != 1) return null;
            var ni = matches[0];
            if ((ni.Description ?? "").IndexOf("TAP-Windows", StringComparison.OrdinalIgnoreCase) < 0 && (ni.Description ?? "").IndexOf("TAP-Win32", StringComparison.OrdinalIgnoreCase) < 0) return null;
            var props = ni.GetIPProperties();
            // The IPv4 interface index must fit in a uint; it is the value that route rows carry
            // as InterfaceIndex.
            var tap = new OvpnTap { Guid = wanted.ToString("D"), Index = checked((uint)props.GetIPv4Properties().Index), Up = ni.OperationalStatus == OperationalStatus.Up };
            // Only IPv4 addresses that have a mask are kept, each as an (address, mask) pair in
            // the same uint form as route rows.
            foreach (var a in props.UnicastAddresses)
                if (a.Address.AddressFamily == AddressFamily.InterNetwork && a.IPv4Mask != null)
                    tap.Addresses.Add(Tuple.Create(OvpnRouteRow.Ip(a.Address.ToString()), OvpnRouteRow.Ip(a.IPv4Mask.ToString())));
            return tap;
        }
    }
}

/*
 * Defines the managed form of one IPv4 route row and of a TAP adapter, together with the checks
 * the route planner relies on. OvpnRouteRow holds 14 sequential uint fields that match the native
 * table rows. It converts dotted addresses to and from that uint form, and saves or loads itself
 * as one comma-separated line. OvpnTap tells whether a gateway lies on one of the adapter's IPv4
 * subnets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace Ikev2VPN.Common
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct OvpnRouteRow
    {
        public uint Destination, Mask, Policy, NextHop, InterfaceIndex;
        public uint Type, Protocol, Age, NextHopAS, Metric1, Metric2, Metric3, Metric4, Metric5;

        internal bool IsHalf { get { return Mask == Ip("128.0.0.0") && (Destination == 0 || Destination == Ip("128.0.0.0")); } }
        internal bool SameKey(OvpnRouteRow b) { return Destination == b.Destination && Mask == b.Mask && NextHop == b.NextHop && InterfaceIndex == b.InterfaceIndex && Protocol == b.Protocol; }
        /// <summary>
        /// SameKey ignores metrics, age and type; SameOwnedRow additionally requires the same first
        /// metric and policy.
        /// </summary>
        internal bool SameOwnedRow(OvpnRouteRow b) { return SameKey(b) && Metric1 == b.Metric1 && Policy == b.Policy; }
        internal static uint Ip(string text) { return BitConverter.ToUInt32(IPAddress.Parse(text).GetAddressBytes(), 0); }
        internal static string Text(uint ip) { return new IPAddress(BitConverter.GetBytes(ip)).ToString(); }

        internal string Save()
        {
            return string.Join(",", new[] { Destination, Mask, Policy, NextHop, InterfaceIndex, Type, Protocol, Age, NextHopAS, Metric1, Metric2, Metric3, Metric4, Metric5 }.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }

        internal static OvpnRouteRow Load(string text)
        {
            var values = text.Split(',').Select(s => uint.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (values.Length != 14) throw new InvalidOperationException("Invalid route record");
            var row = new OvpnRouteRow { Destination = values[0], Mask = values[1], Policy = values[2], NextHop = values[3], InterfaceIndex = values[4], Type = values[5], Protocol = values[6], Age = values[7], NextHopAS = values[8], Metric1 = values[9], Metric2 = values[10], Metric3 = values[11], Metric4 = values[12], Metric5 = values[13] };
            // A loaded record must be a /1 half with protocol 3, a nonzero next hop and a nonzero
            // interface, or it is refused.
            if (!row.IsHalf || row.Protocol != 3 || row.NextHop == 0 || row.InterfaceIndex == 0) throw new InvalidOperationException("Unsafe route record");
            return row;
        }
    }

    internal sealed class OvpnTap
    {
        internal string Guid;
        internal uint Index;
        internal bool Up;
        internal List<Tuple<uint, uint>> Addresses = new List<Tuple<uint, uint>>();

        internal bool GatewayOnLink(uint gateway)
        {
            // The lowest byte is the first octet, so gateways in 0.x, 127.x and 224 or above are
            // never accepted.
            var firstOctet = BitConverter.GetBytes(gateway)[0];
            if (firstOctet == 0 || firstOctet == 127 || firstOctet >= 224) return false;
            return Addresses.Any(a => a.Item2 != 0 && a.Item1 != gateway && (a.Item1 & a.Item2) == (gateway & a.Item2));
        }
    }
}

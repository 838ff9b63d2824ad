/*
 * Decides whether the OpenVPN split default route on a TAP adapter is whole, needs one half
 * restored, or must be left alone. Plan only reads the table and returns a result: Ready when both
 * halves exist, or Missing holding the row to add when exactly one verified half exists. Every
 * result carries a Reason, and Plan never changes the table itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ikev2VPN.Common
{
    internal sealed class OvpnRoutePlan
    {
        /// <summary>
        /// When the plan declines, Ready stays false and Missing stays null, and only Reason is
        /// set.
        /// </summary>
        internal bool Ready;
        internal OvpnRouteRow? Missing;
        internal string Reason;
    }

    internal static class OvpnRoutePlanner
    {
        internal static OvpnRoutePlan Plan(OvpnTap tap, uint? pushedGateway, IList<OvpnRouteRow> table)
        {
            if (tap == null || !tap.Up || tap.Index == 0) return No("The current OpenVPN TAP is not ready.");
            // Only /1 halves on this TAP whose next hop is on one of the TAP's subnets count as
            // verified.
            var half = table.Where(r => r.IsHalf && r.InterfaceIndex == tap.Index && tap.GatewayOnLink(r.NextHop)).ToArray();
            if (half.Length == 0) return No("Both OpenVPN /1 routes are missing; no verified gateway to copy.");
            // When OpenVPN pushed a gateway, halves that go through any other gateway are dropped.
            if (pushedGateway.HasValue) half = half.Where(r => r.NextHop == pushedGateway.Value).ToArray();
            if (half.Length == 0) return No("OpenVPN pushed gateway does not match an on-link /1 route.");
            uint[] gateways = half.Select(r => r.NextHop).Distinct().ToArray();
            if (gateways.Length != 1 || gateways[0] == 0 || !tap.GatewayOnLink(gateways[0])) return No("OpenVPN route gateway is ambiguous or outside the current TAP.");
            uint gateway = gateways[0];
            if (pushedGateway.HasValue && pushedGateway.Value != gateway) return No("OpenVPN pushed gateway does not match the current route.");
            // Every kept half must have protocol 3, type 4 and policy 0.
            if (half.Any(r => r.Protocol != 3 || r.Type != 4 || r.Policy != 0)) return No("OpenVPN route type is not eligible for repair.");
            OvpnRouteRow[] low = half.Where(r => r.Destination == 0).ToArray();
            OvpnRouteRow[] high = half.Where(r => r.Destination == OvpnRouteRow.Ip("128.0.0.0")).ToArray();
            if (low.Length > 1 || high.Length > 1) return No("Duplicate OpenVPN /1 routes; leaving the route table unchanged.");
            if (low.Length == 1 && high.Length == 1) return new OvpnRoutePlan { Ready = true, Reason = "Both OpenVPN /1 routes verified." };
            // Any other /1, on another interface or on this TAP through another gateway, would
            // compete with the copied half, so repair stops.
            if (table.Any(r => r.IsHalf && !half.Contains(r))) return No("Another /1 route is present; automatic repair skipped.");
            var missing = half[0];
            missing.Destination = low.Length == 0 ? 0u : OvpnRouteRow.Ip("128.0.0.0");
            missing.Protocol = 3;
            missing.Age = 0;
            return new OvpnRoutePlan { Missing = missing, Reason = "One verified OpenVPN /1 route is missing." };
        }

        static OvpnRoutePlan No(string reason) { return new OvpnRoutePlan { Reason = reason }; }
    }
}

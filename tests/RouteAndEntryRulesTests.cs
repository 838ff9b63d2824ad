using System;
using System.Collections.Generic;
using DotRas;
using Ikev2VPN.Common;
using Xunit;

namespace Ikev2VPN.Tests
{
    public class RouteAndEntryRulesTests
    {
        static readonly uint Gateway = OvpnRouteRow.Ip("10.8.0.1");

        static OvpnTap Tap()
        {
            // Index 7 matches the default interface of Half, so the halves are on this TAP unless
            // another index is given.
            var tap = new OvpnTap { Guid = Guid.NewGuid().ToString("D"), Index = 7, Up = true };
            tap.Addresses.Add(Tuple.Create(OvpnRouteRow.Ip("10.8.0.6"), OvpnRouteRow.Ip("255.255.255.0")));
            return tap;
        }

        static OvpnRouteRow Half(string destination, uint index = 7, uint gateway = 0)
        {
            return new OvpnRouteRow
            {
                Destination = OvpnRouteRow.Ip(destination), Mask = OvpnRouteRow.Ip("128.0.0.0"),
                NextHop = gateway == 0 ? Gateway : gateway, InterfaceIndex = index, Type = 4, Protocol = 3
            };
        }

        [Fact]
        public void Plan_ready_when_both_halves_are_on_the_tap()
        {
            var plan = OvpnRoutePlanner.Plan(Tap(), Gateway, new List<OvpnRouteRow> { Half("0.0.0.0"), Half("128.0.0.0") });
            Assert.True(plan.Ready);
            Assert.Null(plan.Missing);
        }

        [Fact]
        public void Plan_proposes_the_missing_half_cloned_from_the_present_one()
        {
            // No pushed gateway is given, so the next hop of the missing half is copied from the
            // present half.
            var plan = OvpnRoutePlanner.Plan(Tap(), null, new List<OvpnRouteRow> { Half("0.0.0.0") });
            Assert.False(plan.Ready);
            Assert.Equal(OvpnRouteRow.Ip("128.0.0.0"), plan.Missing.Value.Destination);
            Assert.Equal(Gateway, plan.Missing.Value.NextHop);
        }

        [Fact]
        public void Plan_changes_nothing_when_unsure()
        {
            // No route on the TAP, a pushed gateway that matches none, a /1 on another interface
            // and a TAP that is down: each gives no plan to apply.
            Assert.Null(OvpnRoutePlanner.Plan(Tap(), null, new List<OvpnRouteRow>()).Missing);
            Assert.Null(OvpnRoutePlanner.Plan(Tap(), OvpnRouteRow.Ip("10.8.0.9"), new List<OvpnRouteRow> { Half("0.0.0.0") }).Missing);
            Assert.Null(OvpnRoutePlanner.Plan(Tap(), null, new List<OvpnRouteRow> { Half("0.0.0.0"), Half("128.0.0.0", 3, OvpnRouteRow.Ip("192.168.1.1")) }).Missing);
            var down = Tap(); down.Up = false;
            Assert.Null(OvpnRoutePlanner.Plan(down, null, new List<OvpnRouteRow> { Half("0.0.0.0") }).Missing);
        }

        [Fact]
        public void Entry_strategy_and_device_follow_the_protocol()
        {
            Assert.Equal(RasVpnStrategy.IkeV2Only, RasEntryGuard.StrategyFor("IKEV2"));
            Assert.Equal(RasVpnStrategy.SstpOnly, RasEntryGuard.StrategyFor("SSTP"));
            Assert.Equal(RasVpnStrategy.L2tpOnly, RasEntryGuard.StrategyFor("L2TP"));
            Assert.Equal(RasVpnStrategy.PptpOnly, RasEntryGuard.StrategyFor("PPTP"));
            Assert.Equal("(IKEv2)", RasEntryGuard.DeviceTokenFor("IKEV2"));
            Assert.Equal("(L2TP)", RasEntryGuard.DeviceTokenFor("L2TP"));
            // Anything unknown falls back to IKEv2 for both.
            Assert.Equal(RasVpnStrategy.IkeV2Only, RasEntryGuard.StrategyFor(null));
            Assert.Equal("(IKEv2)", RasEntryGuard.DeviceTokenFor("ikev2"));
        }
    }
}

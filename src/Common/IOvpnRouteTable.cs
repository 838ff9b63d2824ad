/*
 * Reads, adds and deletes route rows, finds the best row for a destination, and fetches an OvpnTap
 * by guid.
 */
using System.Collections.Generic;

namespace Ikev2VPN.Common
{
    // 라우팅 테이블 접근
    internal interface IOvpnRouteTable
    {
        List<OvpnRouteRow> Read();
        OvpnTap Tap(string guid);
        uint Add(OvpnRouteRow row);
        uint Delete(OvpnRouteRow row);
        OvpnRouteRow Best(uint destination);
    }
}

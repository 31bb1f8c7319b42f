/*
 * Asks the Windows IP helper for the best route between two addresses and reports its destination,
 * prefix length, interface index and next hop. Any failure is raised as an
 * UnauthorizedAccessException carrying a short code.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace ZennoRio.SecurityCheck.Collectors.Providers;

public static class NetworkRouteProbe {
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_IPFORWARDROW {
        public uint Destination, Mask, Policy, NextHop, InterfaceIndex, Type, Protocol, Age,
            NextHopAs, Metric1, Metric2, Metric3, Metric4, Metric5;
    }
    [DllImport("iphlpapi.dll")]
    private static extern uint GetBestRoute(uint destination, uint source, out MIB_IPFORWARDROW row);
    public static NetworkRouteEvidence Observe(IPAddress source, IPAddress destination) {
        // Both addresses must pass NetworkScope.Private before the route query runs. Address bytes
        // are packed with BitConverter in machine byte order, and the results are unpacked the
        // same way, so the address order round-trips.
        if (!NetworkScope.Private(source) || !NetworkScope.Private(destination) ||
            GetBestRoute(BitConverter.ToUInt32(destination.GetAddressBytes()),
                         BitConverter.ToUInt32(source.GetAddressBytes()), out var row) != 0)
            throw new UnauthorizedAccessException("ROUTE_UNAVAILABLE");
        var mask = BitConverter.GetBytes(row.Mask); var prefix = 0; var zero = false;
        foreach (var b in mask) for (var bit = 7; bit >= 0; bit--) {
            var on = (b & (1 << bit)) != 0;
            if (on && zero) throw new UnauthorizedAccessException("ROUTE_MASK_INVALID");
            if (on) prefix++; else zero = true;
        }
        return new(
            new IPAddress(BitConverter.GetBytes(row.Destination)).ToString(),
            prefix, checked((int)row.InterfaceIndex),
            new IPAddress(BitConverter.GetBytes(row.NextHop)).ToString());
    }
}

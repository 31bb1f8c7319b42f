/*
 * Tests for NetworkScope, which decides which addresses a collector may reach, and for
 * WindowsNetworkInventory.Scoped, which filters inventory rows through a scope. A scope is built
 * in one of two ways. The first is a confirmed selection of an adapter's own private subnet. The
 * second is ForAuthorizedRoute, for a private segment reached by a route through that adapter.
 * Refusals surface as UnauthorizedAccessException with a fixed message.
 */
using System.Net;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Providers;

namespace ZennoRio.Tests.Collectors;

public class NetworkScopeTests
{
    private static readonly NetworkAdapter Adapter = new("{A1}", "Ethernet", "192.168.10.20", 24, 7, "ETHERNET", "192.168.10.1");
    /// <summary>
    /// A selection that matches the adapter on id, address and prefix, with the confirmation flag
    /// set.
    /// </summary>
    private static NetworkScope Direct() => new(Adapter, new("{A1}", "192.168.10.20", 24, true));

    [Fact]
    public void Constructor_RefusesAnySelectionThatIsNotTheConfirmedPrivateAdapter()
    {
        Assert.Equal("192.168.10.0/24", Direct().Subnet);
        // Each case differs from Direct in a single point: the adapter id, the address, the
        // prefix, a missing confirmation, a public address, a zero-padded address, or a prefix of
        // 31 or 7.
        foreach (var (adapter, selection) in new (NetworkAdapter, NetworkSelection)[]
        {
            (Adapter, new("{B2}", "192.168.10.20", 24, true)),
            (Adapter, new("{A1}", "192.168.10.21", 24, true)),
            (Adapter, new("{A1}", "192.168.10.20", 23, true)),
            (Adapter, new("{A1}", "192.168.10.20", 24, false)),
            (Adapter with { Address = "8.8.8.8" }, new("{A1}", "8.8.8.8", 24, true)),
            (Adapter with { Address = "192.168.010.20" }, new("{A1}", "192.168.010.20", 24, true)),
            (Adapter with { PrefixLength = 31 }, new("{A1}", "192.168.10.20", 31, true)),
            (Adapter with { PrefixLength = 7 }, new("{A1}", "192.168.10.20", 7, true)),
        })
            Assert.Equal("BLOCKED_SCOPE", Assert.Throws<UnauthorizedAccessException>(() => new NetworkScope(adapter, selection)).Message);
    }

    [Theory]
    [InlineData("10.0.0.1", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.31.255.254", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.0.1", true)]
    [InlineData("192.169.0.1", false)]
    [InlineData("100.64.0.1", false)]
    [InlineData("fd00::1", false)]
    public void Private_IsRfc1918Ipv4(string address, bool expected) => Assert.Equal(expected, NetworkScope.Private(IPAddress.Parse(address)));

    [Theory]
    [InlineData("192.168.10.1", true)]
    [InlineData("192.168.10.254", true)]
    [InlineData("192.168.10.0", false)]
    [InlineData("192.168.10.255", false)]
    [InlineData("192.168.10.20", false)]
    [InlineData("192.168.11.1", false)]
    [InlineData("::ffff:192.168.10.1", false)]
    public void Allows_OnlyOtherHostsOfTheSubnet(string address, bool expected) => Assert.Equal(expected, Direct().Allows(IPAddress.Parse(address)));

    [Fact]
    public void ForAuthorizedRoute_NeedsCanonicalPrivateSegmentAndRouteThroughTheAdapter()
    {
        // The route's third value must equal the adapter's (7 in both), and its next hop must be
        // the adapter's gateway.
        var scope = NetworkScope.ForAuthorizedRoute(Adapter, "10.20.0.0/16", new("0.0.0.0", 0, 7, "192.168.10.1"));
        Assert.True(scope.IsRouted);
        Assert.Equal("10.20.0.0/16", scope.Subnet);
        Assert.True(scope.Allows(IPAddress.Parse("10.20.3.4")));
        // A routed scope covers only the segment, not the adapter's own subnet.
        Assert.False(scope.Allows(IPAddress.Parse("192.168.10.5")));
        // Each case breaks one rule: a different third value, a different next hop, a host address
        // instead of the network address, a zero-padded prefix, /31, a public segment, or no
        // prefix at all.
        foreach (var (segment, route) in new (string, NetworkRouteEvidence)[]
        {
            ("10.20.0.0/16", new("0.0.0.0", 0, 8, "192.168.10.1")),
            ("10.20.0.0/16", new("0.0.0.0", 0, 7, "192.168.11.1")),
            ("10.20.0.1/16", new("0.0.0.0", 0, 7, "192.168.10.1")),
            ("10.20.0.0/016", new("0.0.0.0", 0, 7, "192.168.10.1")),
            ("10.20.0.0/31", new("0.0.0.0", 0, 7, "192.168.10.1")),
            ("11.20.0.0/16", new("0.0.0.0", 0, 7, "192.168.10.1")),
            ("10.20.0.0", new("0.0.0.0", 0, 7, "192.168.10.1")),
        })
            Assert.Equal("ROUTE_NOT_AUTHORIZED", Assert.Throws<UnauthorizedAccessException>(() => NetworkScope.ForAuthorizedRoute(Adapter, segment, route)).Message);
    }

    [Fact]
    public void Scoped_GivesOneReplyForEqualRowsAndNoneWhenRouted()
    {
        // One in-scope address plus a broadcast address and an out-of-subnet address; Scoped drops
        // both of the latter.
        JsonObject Row() => new() { ["name"] = "Office printer", ["ips"] = new JsonArray("192.168.10.40", "192.168.10.255", "10.0.0.9"), ["deviceType"] = "PRINTER" };
        // Two equal rows collapse into a single reply.
        var replies = WindowsNetworkInventory.Scoped(new JsonArray(Row(), Row()), Direct());
        var reply = Assert.Single(replies);
        Assert.Equal((IPAddress.Parse("192.168.10.40"), "Office printer"), (reply.Address, reply.Name));
        Assert.Equal([new DeviceHint("PRINTER", "WINDOWS_NETWORK")], reply.Hints);
        // A routed scope yields no replies at all from the Windows inventory.
        Assert.Empty(WindowsNetworkInventory.Scoped(new JsonArray(Row()), NetworkScope.ForAuthorizedRoute(Adapter, "10.20.0.0/16", new("0.0.0.0", 0, 7, "192.168.10.1"))));
    }
}

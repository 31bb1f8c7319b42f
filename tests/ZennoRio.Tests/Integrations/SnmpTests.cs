/*
 * Sends SNMP requests to the snmpd that the CI script starts. v2c GETs use a community string and
 * GETNEXT walks the LLDP table, while the v3 tests discover the engine first and then query with
 * auth and privacy under either hash. A wrong v3 password is refused as an invalid response.
 */
using System.Net;
using System.Net.Sockets;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

/// <summary>Against the snmpd that .ci/run starts on 127.0.0.1 (community, two v3 users, one LLDP row).</summary>
public class SnmpTests
{
    static Socket Connect()
    {
        // Connecting a UDP socket only fixes the peer for sends and receives; no packet is sent.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(new IPEndPoint(IPAddress.Loopback, Fixtures.SnmpPort));
        return socket;
    }

    /// <summary>
    /// Each read makes a new five-second token.
    /// </summary>
    static CancellationToken Soon => new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;

    [Fact]
    public async Task V2cGetReadsSysDescr()
    {
        using var socket = Connect();
        // Fields[0] is the description field, read with the community string.
        var row = await SnmpInventory.Query(socket, Fixtures.Community, SnmpInventory.Fields[0], Soon, () => { });
        Assert.Equal(("description", "SUCCESS"), (row["key"]!.GetValue<string>(), row["status"]!.GetValue<string>()));
        Assert.False(string.IsNullOrWhiteSpace(row["value"]!.GetValue<string>()));
    }

    [Fact]
    public async Task V2cGetNextWalksTheLldpTable()
    {
        using var socket = Connect();
        var tool = new IntegrationTool { Id = "lldp", Provider = "SNMP", NetworkApproved = true, NetworkAddress = "192.168.50.10", NetworkInterfaceId = "eth0", Password = Fixtures.Community, SnmpProfile = "LLDP_NEIGHBORS" };
        var root = TopologyDiscovery.Root("LLDP_NEIGHBORS");
        var first = await TopologyDiscovery.Query(socket, tool, root, Soon, () => { });
        // The first GETNEXT from the table root returns the one row's index suffix.
        Assert.Equal("0.1.1", first.Row);
        var next = await TopologyDiscovery.Query(socket, tool, root + ".0.1.1", Soon, () => { });
        // GETNEXT past that row leaves the table, so there is no row and the end is reported.
        Assert.Equal((null, "END_OF_TABLE"), (next.Row, next.End));
    }

    [Theory]
    [InlineData("zrsha256", "zr-auth-256", "zr-priv-256", false)]
    [InlineData("zrsha1", "zr-auth-sha1", "zr-priv-sha1", true)]
    public async Task V3AuthPrivGetAfterDiscovery(string user, string auth, string privacy, bool sha1)
    {
        using var socket = Connect();
        var tool = Fixtures.SnmpV3(user, auth, privacy, sha1);
        // Discovery comes first; its engine and the privacy built from the tool are needed by
        // every v3 query.
        var engine = await SnmpV3Inventory.Discover(socket, Soon, () => { });
        var row = await SnmpV3Inventory.Query(socket, tool, engine, SnmpV3Inventory.CreatePrivacy(tool), SnmpInventory.Fields[3], Soon, () => { });
        Assert.Equal(("name", "SUCCESS"), (row["key"]!.GetValue<string>(), row["status"]!.GetValue<string>()));
        // The flag picks SHA-1 or SHA-256 for auth; privacy is AES-128 in both cases.
        Assert.Equal(sha1 ? "SNMP_V3_AUTH_PRIV_SHA1_AES128" : "SNMP_V3_AUTH_PRIV_SHA256_AES128", SnmpV3Inventory.ProtocolFor(tool));
    }

    [Fact]
    public async Task V3WrongAuthPasswordIsResponseInvalid()
    {
        using var socket = Connect();
        var tool = Fixtures.SnmpV3("zrsha256", "not-the-password", "zr-priv-256", false);
        // Discovery succeeds with the wrong password; only the authenticated query fails.
        var engine = await SnmpV3Inventory.Discover(socket, Soon, () => { });
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => SnmpV3Inventory.Query(socket, tool, engine, SnmpV3Inventory.CreatePrivacy(tool), SnmpInventory.Fields[3], Soon, () => { }));
        Assert.Equal("RESPONSE_INVALID", error.Message);
    }
}

/*
 * Tests the TCP availability probe, using a real loopback listener in place of the permitted
 * address. Probe builds a tool and a matching permit and connects from loopback to the port. It
 * checks the result code and parses the result, so both open and refused ports must parse as
 * SUCCESS. Separate checks show that an expired permit and a failed route check are blocked before
 * any connect.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

public class TcpAvailabilityTests
{
    static async Task<JsonObject> Probe(int port)
    {
        var tool = new IntegrationTool { Id = "tcp", Provider = "TCP_AVAILABILITY", NetworkApproved = true, NetworkAddress = "192.168.50.10", NetworkInterfaceId = "eth0", ServicePort = port };
        // The permit matches the tool's address and interface, expires in nine seconds and names
        // the probed port.
        var permit = new IntegrationNetworkPermit("tcp", "192.168.50.10", "eth0", "192.168.50.2", 24, DateTimeOffset.UtcNow.AddSeconds(9), port);
        var read = await TcpAvailabilityInventory.Collect(tool, permit, () => { },
            ct => TcpAvailabilityInventory.Connect(IPAddress.Loopback, port, IPAddress.Loopback, null, ct), CancellationToken.None);
        // Exit code 0 with no error even for a refused port: refusal is a result, not a failure.
        Assert.Equal((0, null), (read.ExitCode, read.ErrorCode));
        var result = TcpAvailabilityInventory.Parse(JsonNode.Parse(read.Json)!, tool, DateTimeOffset.UtcNow);
        Assert.Equal("SUCCESS", result["status"]!.GetValue<string>());
        return result;
    }

    [Fact]
    public async Task OpenPortIsAvailable()
    {
        // Port 0 takes a free port, and the listener accepts it, so the probe sees the port as
        // open.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { Assert.Equal("AVAILABLE", (await Probe(((IPEndPoint)listener.LocalEndpoint).Port))["availability"]!.GetValue<string>()); }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task ClosedPortIsRefused()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Listening stops before the probe, so the port just picked is closed and the connect is
        // refused.
        listener.Stop();
        var result = await Probe(port);
        Assert.Equal(("REFUSED", "CONNECTION_REFUSED"), (result["availability"]!.GetValue<string>(), result["reason"]!.GetValue<string>()));
    }

    [Fact]
    public async Task ExpiredPermitOrFailedRouteBlocks()
    {
        var tool = Fixtures.Network("TCP_AVAILABILITY");
        // Expired one second ago; the record below differs only in expiring nine seconds ahead.
        var expired = new IntegrationNetworkPermit("net", "192.168.50.10", "eth0", "192.168.50.2", 24, DateTimeOffset.UtcNow.AddSeconds(-1), 443);
        var current = expired with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(9) };
        // Throws if the connect step is ever reached.
        Task Never(CancellationToken _) => throw new InvalidOperationException("connected");
        Assert.Equal("BLOCKED_SCOPE", (await TcpAvailabilityInventory.Collect(tool, expired, () => { }, Never, CancellationToken.None)).ErrorCode);
        // The route check throws here, so even a current permit is blocked.
        Assert.Equal("BLOCKED_SCOPE", (await TcpAvailabilityInventory.Collect(tool, current, () => throw new UnauthorizedAccessException("ROUTE_NOT_AUTHORIZED"), Never, CancellationToken.None)).ErrorCode);
    }
}

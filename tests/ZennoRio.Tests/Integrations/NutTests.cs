/*
 * Reads a UPS from the upsd that the CI script starts, over a plain TCP connection. Collect asks
 * for each variable through a delegate that sends one query on the shared stream, and Parse turns
 * the answers into a power row. A UPS name the server doesn't know fails as an identity mismatch.
 */
using System.Net.Sockets;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

/// <summary>Against the upsd (dummy UPS "zrups") that .ci/run starts on 127.0.0.1.</summary>
public class NutTests
{
    static async Task<NetworkStream> Connect()
    {
        var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", Fixtures.NutPort);
        return client.GetStream();
    }

    [Fact]
    public async Task CollectsAndParsesTheUps()
    {
        await using var stream = await Connect();
        var tool = Fixtures.Network("NUT");
        // Each variable is queried on the same stream under the tool's UPS name; the last argument
        // is a no-op.
        var values = await NutInventory.Collect((variable, ct) => NutInventory.Query(stream, tool.UpsName!, variable, ct, () => { }), CancellationToken.None);
        var ups = NutInventory.Parse(values, tool);
        Assert.Equal("POWER_UPS", ups["kind"]!.GetValue<string>());
        Assert.Equal("ON_LINE", ups["powerState"]!.GetValue<string>());
        Assert.Equal("ZennoRio Test", ups["manufacturer"]!.GetValue<string>());
        // A missing temperature leaves the field out and doesn't lower the status below SUCCESS.
        Assert.Null(ups["temperatureC"]);
        Assert.Equal(100, ups["batteryChargePercent"]!.GetValue<double>());
        Assert.Equal("SUCCESS", ups["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task UnknownUpsIsAnIdentityMismatch()
    {
        await using var stream = await Connect();
        // upsd has no UPS called "other", so the query fails as an identity mismatch.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => NutInventory.Query(stream, "other", "ups.status", CancellationToken.None));
        Assert.Equal("DEVICE_IDENTITY_MISMATCH", error.Message);
    }
}

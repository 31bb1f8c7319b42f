using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.Tests.Integrations;

public class IntegrationEnvelopeTests
{
    static JsonObject Result(string id, string kind, int bytes) => new()
    {
        ["id"] = id, ["provider"] = "SNMP", ["status"] = "SUCCESS", ["errorCode"] = null,
        ["data"] = new JsonObject { ["kind"] = kind, ["padding"] = new string('x', bytes) }
    };

    [Fact]
    public void OversizedResultsBecomePlaceholders()
    {
        // Size limits differ by kind. 5000 bytes is too large for an SNMP result. A topology
        // result passes at 20000 bytes and fails at 33000.
        var envelope = LocalIntegrationInventory.Envelope([Result("small", "NETWORK_SNMP", 100), Result("big", "NETWORK_SNMP", 5000), Result("walk", "NETWORK_TOPOLOGY", 20000), Result("huge", "NETWORK_TOPOLOGY", 33000)]);
        var rows = envelope["results"]!.AsArray();
        Assert.Equal("SUCCESS", rows[0]!["status"]!.GetValue<string>());
        Assert.Equal(("big", "RESPONSE_LIMIT"), (rows[1]!["id"]!.GetValue<string>(), rows[1]!["errorCode"]!.GetValue<string>()));
        // An oversized row keeps its id, loses its data and carries RESPONSE_LIMIT.
        Assert.Null(rows[1]!["data"]);
        Assert.Equal("SUCCESS", rows[2]!["status"]!.GetValue<string>());
        Assert.Equal("RESPONSE_LIMIT", rows[3]!["errorCode"]!.GetValue<string>());
    }

    [Fact]
    public void MissingProvidersAreNotConfigured()
    {
        // Providers already present are left out. The other 12 are listed, with ids prefixed
        // missing-.
        var missing = LocalIntegrationInventory.MissingProviders(["NUT"]).ToArray();
        Assert.Equal(12, missing.Length);
        Assert.DoesNotContain(missing, m => m["provider"]!.GetValue<string>() == "NUT");
        Assert.All(missing, m => Assert.Equal("NOT_CONFIGURED", m["status"]!.GetValue<string>()));
        Assert.Contains(missing, m => m["id"]!.GetValue<string>() == "missing-restic");
    }

    [Fact]
    public void PermitMatchesOnlyItsToolWithinTenSeconds()
    {
        var tool = Fixtures.Network("TCP_AVAILABILITY");
        var now = DateTimeOffset.UtcNow;
        // The last-but-one argument is the expiry, as seconds from now. It must lie ahead of now
        // and no more than ten seconds ahead, so 11 seconds fails.
        IntegrationNetworkPermit Permit(string id, double seconds) => new(id, "192.168.50.10", "eth0", "192.168.50.2", 24, now.AddSeconds(seconds), 443);
        Assert.True(Permit("net", 5).Matches(tool, now));
        Assert.False(Permit("net", -1).Matches(tool, now));
        Assert.False(Permit("other", 5).Matches(tool, now));
        Assert.False(Permit("net", 11).Matches(tool, now));
        // Changing only the permit's local address breaks the match.
        Assert.False((Permit("net", 5) with { LocalAddress = "8.8.8.8" }).Matches(tool, now));
    }

    [Fact]
    public void ScannerNeedsBothConsentsConfirmationAndNetworkModule()
    {
        // Only network consent and module selection vary. Endpoint consent and business-network
        // confirmation stay true.
        JsonObject Current(bool network, bool selected) => new()
        {
            ["consents"] = new JsonObject { ["ENDPOINT_SCAN"] = true, ["NETWORK_SCAN"] = network },
            ["scope"] = new JsonObject { ["businessNetworkConfirmed"] = true },
            ["scanPlan"] = new JsonObject { ["modules"] = new JsonArray(new JsonObject { ["module"] = "NETWORK", ["selected"] = selected }) }
        };
        Assert.True(IntegrationNetworkPermit.ScannerEnabled(Current(true, true)));
        Assert.False(IntegrationNetworkPermit.ScannerEnabled(Current(false, true)));
        Assert.False(IntegrationNetworkPermit.ScannerEnabled(Current(true, false)));
    }
}

/*
 * Checks how ApiFault sorts faults into session-ending and transient ones. Also checks WireJson's
 * camelCase serialization and its lenient Text, Number, Flag, Items and Map readers.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.Tests.Contracts;

public class ContractsTests
{
    [Fact]
    public void FaultRulesAndWireHelpers()
    {
        // A 401 ends the session whatever the code; TOKEN_EXPIRED and INVALID_TOKEN end it by code
        // alone.
        Assert.True(new ApiFault("X", 401).IsSessionEnded);
        Assert.True(new ApiFault("TOKEN_EXPIRED", 400).IsSessionEnded);
        Assert.True(new ApiFault("INVALID_TOKEN").IsSessionEnded);
        Assert.False(new ApiFault("CONFLICT", 409).IsSessionEnded);
        // OFFLINE, 429 and 503 count as transient; a plain 400 does not.
        Assert.True(new ApiFault("OFFLINE").IsTransient);
        Assert.True(new ApiFault("RATE", 429).IsTransient);
        Assert.True(new ApiFault("DOWN", 503).IsTransient);
        Assert.False(new ApiFault("BAD", 400).IsTransient);

        var node = WireJson.Node(new { CompanyName = "Acme", Count = 3, Done = true });
        Assert.Equal("Acme", node["companyName"].Text());
        Assert.Equal("3", node["count"].Text());
        Assert.Equal(3, node["count"].Number());
        // The argument is the fallback returned when the node is not a number.
        Assert.Equal(7, node["companyName"].Number(7));
        Assert.True(node["done"].Flag());
        Assert.False(node["companyName"].Flag());
        Assert.Empty(node["count"].Items());
        // Map keys each array item by its code and exposes its value.
        var map = JsonNode.Parse("""[{"code":"A","value":1},{"code":"B","value":["x"]}]""")!.Map();
        Assert.Equal(1, map["A"].Number());
        Assert.Equal("x", map["B"]![0].Text());
    }
}

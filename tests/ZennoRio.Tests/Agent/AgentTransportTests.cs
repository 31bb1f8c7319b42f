using System.Net;
using System.Text.Json.Nodes;
using ZennoRio.Cloud;
using ZennoRio.Security.Agent;

namespace ZennoRio.Tests.Agent;

public class AgentTransportTests
{
    static JsonObject Monitoring(string health = "OK") => new()
    {
        ["client"] = "Firma d.o.o.", ["location"] = "Centrala", ["health"] = health, ["mode"] = "ENDPOINT", ["incidents"] = 2,
        ["healthAt"] = "2026-12-01T09:55:00Z", ["assessmentAt"] = null, ["protection"] = new JsonObject { ["ANTIVIRUS"] = "OK", ["FIREWALL"] = "bad" }
    };

    [Fact]
    public async Task EnrollThenHeartbeatSignedWithTheEnrolledKey()
    {
        var (cloud, transport, signer, id) = await Cloud.Enrolled();
        Assert.Equal(AgentApiStandIn.AgentIdFor(signer.PublicKey()), id);
        // These flags are set after enrollment, so the transport can only learn them from the
        // heartbeat reply; the assertion on the four Supported properties checks that each one was
        // picked up.
        cloud.Flags = new JsonObject { ["combinedTelemetryVersion"] = 1, ["lightTelemetrySupported"] = true, ["periodicSensorsSupported"] = true, ["serviceAvailabilitySupported"] = true };
        cloud.Monitoring = Monitoring();

        Assert.True(await transport.Heartbeat(signer, id, "ENDPOINT", DateTimeOffset.UtcNow, CancellationToken.None));
        var status = transport.Status;
        Assert.Equal(("ENROLLED", "Firma d.o.o.", "Centrala", 2), (status.State, status.Client, status.Location, status.Incidents));
        Assert.Equal(("OK", "UNKNOWN"), (status.Protection!.Antivirus, status.Protection.Firewall));
        Assert.True(transport.CombinedTelemetrySupported && transport.LightTelemetrySupported && transport.PeriodicSensorsSupported && transport.ServiceAvailabilitySupported);
        var sent = cloud.Requests.Last();
        // The heartbeat must go to the heartbeat path under the enrolled id and carry the agent
        // mode in its body.
        Assert.Equal(("/api/agent/v1/heartbeat", id, "ENDPOINT"), (sent.Path, sent.AgentId, sent.Body!["agentMode"]!.GetValue<string>()));
        Assert.Equal("ENROLL", cloud.Requests[0].AgentId);

        // Another key under the same id is refused (401) and every negotiated capability falls back.
        using var stranger = new TestSigner();
        Assert.False(await transport.Heartbeat(stranger, id, "ENDPOINT", DateTimeOffset.UtcNow, CancellationToken.None));
        Assert.False(transport.CombinedTelemetrySupported || transport.LightTelemetrySupported || transport.ServiceAvailabilitySupported);
        // After the refused heartbeat, the state drops from ENROLLED back to CONNECTING.
        Assert.Equal("CONNECTING", transport.Status.State);
        // The refusal is kept in the diagnostic summary as operation HEARTBEAT with result
        // HTTP_ERROR and the HTTP status 401.
        Assert.Equal(("HEARTBEAT", "HTTP_ERROR", 401), (transport.DiagnosticSummary.LastFailedOperation!.Operation,
            transport.DiagnosticSummary.LastFailedOperation.Result, transport.DiagnosticSummary.LastFailedOperation.HttpStatus));
    }

    [Fact]
    public async Task HeartbeatRefusesUnknownMonitoringValues()
    {
        var (cloud, transport, signer, id) = await Cloud.Enrolled();
        cloud.Monitoring = Monitoring("GREAT");
        Assert.False(await transport.Heartbeat(signer, id, "ENDPOINT", DateTimeOffset.UtcNow, CancellationToken.None));
        // Client staying null shows that no part of the refused reply was applied to the status.
        Assert.Null(transport.Status.Client);
    }

    [Fact]
    public async Task EnrollmentRejectedWhenTheCloudRefuses()
    {
        var (cloud, transport) = Cloud.Connect();
        cloud.FailNext("enroll", HttpStatusCode.Forbidden);
        using var signer = new TestSigner();
        // Unlike association errors, which come back as a Status value, a refused enrollment
        // surfaces as an InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transport.Enroll(signer, new string('b', 64), CancellationToken.None));
    }

    /// <summary>
    /// The company code and location name given here are the values the connect body is checked
    /// against below.
    /// </summary>
    static CompanyAssociationInput Input(string? setupCode = null) => new("12345678", "Centrala", false, false, SetupCode: setupCode);

    [Fact]
    public async Task AssociationConnectsThenEnrollsOnPoll()
    {
        var (cloud, transport) = Cloud.Connect();
        // The device id from this identity must appear as zennoRioDeviceId in the connect
        // request's body.
        transport.AssociationIdentity = () => ("device-1", "claim-secret");
        using var key = new TestSigner();

        // With the third argument false, the call is the first connect, and it leaves both the
        // result and the transport PENDING.
        var connect = await transport.Associate(key, Input(), false, CancellationToken.None);
        Assert.Equal("PENDING", connect.Status);
        Assert.Equal("PENDING", transport.Status.State);
        var body = cloud.Requests.Last().Body!;
        Assert.Equal(("CONNECT", "12345678", "device-1", "Centrala"), (body["action"]!.GetValue<string>(), body["companyCode"]!.GetValue<string>(),
            body["zennoRioDeviceId"]!.GetValue<string>(), body["location"]!["name"]!.GetValue<string>()));

        var poll = await transport.Associate(key, Input(), true, CancellationToken.None);
        Assert.Equal(("ENROLLED", AgentApiStandIn.AgentIdFor(key.PublicKey()), "ENDPOINT", "12345678"), (poll.Status, poll.AgentId, poll.AgentMode, poll.CompanyCode));
        // The comparison is order-sensitive: the poll body must hold exactly action and then
        // publicKey, nothing more.
        Assert.Equal(["action", "publicKey"], cloud.Requests.Last().Body!.AsObject().Select(p => p.Key));
        // The agent id obtained by polling must work for a heartbeat signed with the same key.
        Assert.True(await transport.Heartbeat(key, poll.AgentId!, "ENDPOINT", DateTimeOffset.UtcNow, CancellationToken.None));
    }

    /// <summary>
    /// Each row injects one failure on the association path. A 403 maps to SETUP_CODE_REJECTED when
    /// a setup code is sent and to CLOUD_REJECTED when none is sent; 409, 429 and 503 each map to
    /// their own reason.
    /// </summary>
    [Theory]
    [InlineData(403, "abcdefabcdefabcdefabcdefabcdefab", "SETUP_CODE_REJECTED")]
    [InlineData(403, null, "CLOUD_REJECTED")]
    [InlineData(409, null, "ASSOCIATION_CONFLICT")]
    [InlineData(429, null, "ASSOCIATION_RATE_LIMIT")]
    [InlineData(503, null, "CLOUD_UNAVAILABLE")]
    public async Task AssociationErrorsMapToReasons(int status, string? setupCode, string expected)
    {
        var (cloud, transport) = Cloud.Connect();
        transport.AssociationIdentity = () => ("device-1", "claim-secret");
        using var key = new TestSigner();
        cloud.FailNext("association", (HttpStatusCode)status);
        Assert.Equal(expected, (await transport.Associate(key, Input(setupCode), false, CancellationToken.None)).Status);
    }
}

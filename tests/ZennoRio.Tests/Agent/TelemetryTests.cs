/*
 * Exercises heartbeat timing, cadence negotiation and TelemetryCycle. The cycle builds one packet
 * from the heartbeat payload, drained metrics and an optionally submitted health payload, stores
 * it and resends it unchanged after a failure. The health submission's task completes only when
 * the packet carrying it is accepted, or with false when a tick for another agent consumes it.
 */
using System.Net;
using System.Text.Json.Nodes;
using ZennoRio.Security.Agent;

namespace ZennoRio.Tests.Agent;

public class TelemetryTests
{
    [Fact]
    public void NextBeatIntervals()
    {
        Assert.Equal(TimeSpan.FromSeconds(66), HeartbeatSchedule.Next(true, 0, 1));
        var cadence = new AgentCadence();
        // Negotiation yields 240 s when the flag is true and 60 s when false, while an explicit
        // HeartbeatSeconds of 90 overrides both.
        Assert.Equal(240, cadence.NegotiatedHeartbeatSeconds(true));
        Assert.Equal(60, cadence.NegotiatedHeartbeatSeconds(false));
        Assert.Equal(90, (cadence with { HeartbeatSeconds = 90 }).NegotiatedHeartbeatSeconds(true));
        Assert.Equal(TimeSpan.FromSeconds(250), HeartbeatSchedule.Next(true, 0, 1, 240));
        // Failing beats lengthen with the failure count: 30 s after one failure, and 300 s after
        // six at jitter 1 but 240 s at jitter 0.
        Assert.Equal(TimeSpan.FromSeconds(30), HeartbeatSchedule.Next(false, 1, 1));
        Assert.Equal(TimeSpan.FromSeconds(300), HeartbeatSchedule.Next(false, 6, 1));
        Assert.Equal(TimeSpan.FromSeconds(240), HeartbeatSchedule.Next(false, 6, 0));
    }

    [Fact]
    public async Task FailedPacketIsResentAsIsAndSuccessCompletesHealth()
    {
        var (cloud, transport, signer, id) = await Cloud.Enrolled();
        var store = new MemoryPacketStore();
        var metrics = new MetricWindow();
        // One reading with CPU 12, later visible as the packet's cpu last value.
        metrics.Add(new(DateTimeOffset.UtcNow, 12, 40, 50, null, "C:\\"));
        var cycle = new TelemetryCycle(store, () => transport.HeartbeatPayload("ENDPOINT", DateTimeOffset.UtcNow), metrics.Drain,
            (agent, packet, token) => transport.Telemetry(signer, agent, packet, token));
        var health = new JsonObject { ["collectedAt"] = "2026-12-01T10:00:00Z", ["observations"] = new JsonArray() };
        var submitted = cycle.SubmitHealth(id, health, CancellationToken.None);

        cloud.FailNext("telemetry", HttpStatusCode.ServiceUnavailable);
        // The refused packet stays stored with health and metrics, and the submission stays
        // incomplete.
        Assert.False(await cycle.Tick(id, CancellationToken.None));
        var kept = store.Value!.Packet!;
        Assert.False(submitted.IsCompleted);
        Assert.NotNull(kept["health"]);
        Assert.Equal(12, kept["metrics"]!["cpu"]!["last"]!.GetValue<double>());

        Assert.True(await cycle.Tick(id, CancellationToken.None));
        var sent = cloud.Requests.Where(r => r.Path == "/api/agent/v1/telemetry").ToArray();
        Assert.Equal(2, sent.Length);
        // The resend is deep-equal to the first attempt, packetId included.
        Assert.True(JsonNode.DeepEquals(sent[0].Body, sent[1].Body));
        Assert.Null(store.Value!.Packet);
        Assert.True(await submitted);
        Assert.True(transport.CombinedTelemetrySupported);

        // The next packet is a fresh one without health.
        Assert.True(await cycle.Tick(id, CancellationToken.None));
        var next = cloud.Requests.Last().Body!;
        // A new packetId and no health, since the earlier submission was consumed.
        Assert.NotEqual(sent[0].Body!["packetId"]!.GetValue<string>(), next["packetId"]!.GetValue<string>());
        Assert.Null(next["health"]);
    }

    [Fact]
    public async Task HealthWaitsForItsPacketAndAnotherAgentCancelsIt()
    {
        var cycle = new TelemetryCycle(new MemoryPacketStore(), () => new JsonObject(), () => null, (_, _, _) => Task.FromResult(true));
        var health = new JsonObject { ["collectedAt"] = "2026-12-01T10:00:00Z" };
        var first = cycle.SubmitHealth("agent-1", health, CancellationToken.None);
        // A second submission for the same agent while one is waiting throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cycle.SubmitHealth("agent-1", new JsonObject { ["other"] = 1 }, CancellationToken.None));
        // A packet for another agent is accepted, but it completes the first agent's submission
        // with false.
        Assert.True(await cycle.Tick("agent-2", CancellationToken.None));
        Assert.False(await first);
    }
}

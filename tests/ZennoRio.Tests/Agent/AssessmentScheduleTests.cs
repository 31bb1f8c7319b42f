/*
 * Exercises AssessmentSchedule against an in-memory store and a fake clock, with injected collect
 * and upload delegates. Each test moves the clock to the stored NextAttempt and then calls Tick.
 * The assertions pin down the first-run delay, the upload backoff that resends one pending
 * payload, and rescheduling after success. They also cover failed collections, warm start and
 * one-shot initial requests, plus the transport's inventory gating and body size limit.
 */
using System.Text.Json.Nodes;
using ZennoRio.Security.Agent;

namespace ZennoRio.Tests.Agent;

public class AssessmentScheduleTests
{
    /// <summary>
    /// Minimal assessment body. completedAt is written in round-trip "O" format so the schedule can
    /// read back when the inventory was captured.
    /// </summary>
    static JsonObject Payload(DateTimeOffset at) => new() { ["completedAt"] = at.ToString("O"), ["observations"] = new JsonArray() };

    [Fact]
    public async Task FirstRunBackoffPendingAndSuccess()
    {
        var store = new MemoryAssessmentStore();
        var clock = new FakeClock();
        var collects = 0;
        var accept = false;
        var sent = new List<JsonObject>();
        var failures = 0;
        // The collect delegate counts calls and the upload delegate records each payload,
        // returning the test-controlled accept flag. The jitter source is fixed at 0.5 and the
        // failure callback counts reported failures.
        var schedule = new AssessmentSchedule(store, _ => { collects++; return Task.FromResult(Payload(clock.Now)); },
            (_, payload, _) => { sent.Add(payload); return Task.FromResult(accept); }, clock.Read, () => 0.5, 60, () => failures++);

        // On an empty store the first Tick only schedules: the first attempt lands 10 minutes out.
        await schedule.Tick("agent-1", CancellationToken.None);
        Assert.Equal(clock.Now.AddMinutes(10), store.Value!.NextAttempt);
        // Not due yet, so nothing is collected.
        await schedule.Tick("agent-1", CancellationToken.None);
        Assert.Equal(0, collects);

        // Each refused upload pushes the retry further out: 15, then 30, then 60 minutes, and it
        // stays at 60 on the fourth refusal.
        foreach (var minutes in new[] { 15, 30, 60, 60 })
        {
            clock.Now = store.Value!.NextAttempt;
            await schedule.Tick("agent-1", CancellationToken.None);
            Assert.Equal(clock.Now.AddMinutes(minutes), store.Value!.NextAttempt);
        }
        // Four uploads but one collection. Assert.Same checks reference identity, so the very same
        // pending object was resent each time.
        Assert.Equal(1, collects);
        Assert.Equal(4, sent.Count);
        Assert.All(sent, p => Assert.Same(sent[0], p));

        accept = true;
        clock.Now = store.Value!.NextAttempt;
        await schedule.Tick("agent-1", CancellationToken.None);
        // Acceptance records the tick time as LastSuccess, resets Failures to 0 and clears
        // Pending.
        Assert.Equal((clock.Now, 0, (JsonObject?)null), (store.Value!.LastSuccess!.Value, store.Value.Failures, store.Value.Pending));
        // The pending inventory was captured over two hours ago: a fresh one follows in 20-40 s.
        Assert.Equal(clock.Now.AddSeconds(30), store.Value.NextAttempt);
        // Refused uploads never reached the failure callback; it fires for a throwing collection
        // in the next test.
        Assert.Equal(0, failures);
    }

    [Fact]
    public async Task FailedCollectionIsReportedAndRetriedAfterBackoff()
    {
        var store = new MemoryAssessmentStore();
        var clock = new FakeClock();
        var failures = 0;
        // Collection throws on every call and jitter is 0. The first Tick only schedules, and the
        // second, at that time, hits the throw.
        var schedule = new AssessmentSchedule(store, _ => throw new IOException(), (_, _, _) => Task.FromResult(true), clock.Read, () => 0, 60, () => failures++);
        await schedule.Tick("agent-1", CancellationToken.None);
        clock.Now = store.Value!.NextAttempt;
        await schedule.Tick("agent-1", CancellationToken.None);
        // The throw is reported once, counted as one failure and retried after 15 minutes, the
        // same first step used for refused uploads.
        Assert.Equal((1, 1, clock.Now.AddMinutes(15)), (failures, store.Value!.Failures, store.Value.NextAttempt));
    }

    [Fact]
    public async Task WarmStartAndInitialRequest()
    {
        var clock = new FakeClock();
        var warm = new MemoryAssessmentStore();
        // With warmStart on an empty store the first attempt is 30 s out at jitter 0.5, instead of
        // the 10-minute first-run delay.
        await new AssessmentSchedule(warm, _ => Task.FromResult(Payload(clock.Now)), (_, _, _) => Task.FromResult(true), clock.Read, () => 0.5, warmStart: true)
            .Tick("agent-1", CancellationToken.None);
        Assert.Equal(clock.Now.AddSeconds(30), warm.Value!.NextAttempt);

        var store = new MemoryAssessmentStore();
        var uploads = 0;
        var schedule = new AssessmentSchedule(store, _ => Task.FromResult(Payload(clock.Now)), (_, _, _) => { uploads++; return Task.FromResult(true); }, clock.Read, () => 0.5);
        // Only the first request is accepted; asking again while one is queued returns false.
        Assert.True(await schedule.RequestInitial("agent-1", CancellationToken.None));
        Assert.False(await schedule.RequestInitial("agent-1", CancellationToken.None));
        // The requested run happens on this Tick without waiting for a schedule. After it, at
        // jitter 0.5 and default settings, the next attempt is 65 minutes out, and a further
        // request is still refused.
        await schedule.Tick("agent-1", CancellationToken.None);
        Assert.Equal(1, uploads);
        Assert.Equal(clock.Now.AddMinutes(65), store.Value!.NextAttempt);
        Assert.False(await schedule.RequestInitial("agent-1", CancellationToken.None));
    }

    [Fact]
    public async Task AssessmentUploadFollowsTheAnnouncedInventoryAndTheLimit()
    {
        // Enrolled yields the fake cloud, which records every request, plus the transport, the
        // signer and the agent id.
        var (cloud, transport, signer, id) = await Cloud.Enrolled();
        var payload = new JsonObject { ["assessmentId"] = "a-1", ["windowsInventory"] = new JsonObject { ["schemaVersion"] = 1 } };
        Assert.True(await transport.Assessment(signer, id, payload, CancellationToken.None));
        // Before the cloud announces inventory support, windowsInventory is absent from the sent
        // body, yet the caller's payload still holds it.
        Assert.False(cloud.Requests.Last().Body!.AsObject().ContainsKey("windowsInventory"));
        Assert.NotNull(payload["windowsInventory"]);

        // The support flag reaches the transport through the heartbeat response, so the heartbeat
        // must come before the next upload.
        cloud.Flags = new JsonObject { ["windowsInventorySupported"] = true };
        Assert.True(await transport.Heartbeat(signer, id, "ENDPOINT", DateTimeOffset.UtcNow, CancellationToken.None));
        Assert.True(await transport.Assessment(signer, id, payload, CancellationToken.None));
        Assert.True(cloud.Requests.Last().Body!.AsObject().ContainsKey("windowsInventory"));

        var count = cloud.Requests.Count;
        // A 262144-character string pushes the body past the limit. The transport returns false
        // without sending anything and records an INVENTORY failure with HTTP 413.
        var large = new JsonObject { ["assessmentId"] = "a-2", ["observations"] = new string('x', 262144) };
        Assert.False(await transport.Assessment(signer, id, large, CancellationToken.None));
        Assert.Equal(count, cloud.Requests.Count);
        Assert.Equal(("INVENTORY", 413), (transport.DiagnosticSummary.LastFailedOperation!.Operation, transport.DiagnosticSummary.LastFailedOperation.HttpStatus));
    }
}

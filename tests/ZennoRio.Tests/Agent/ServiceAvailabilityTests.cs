/*
 * Exercises ServiceAvailabilitySchedule, which collects only while the supported check holds,
 * recollects when the local-monitoring preference changes mid-run and stamps the upload. The
 * second test pins the bounds and jitter clamping of Interval.
 */
using System.Text.Json.Nodes;
using ZennoRio.Security.Agent;

namespace ZennoRio.Tests.Agent;

public class ServiceAvailabilityTests
{
    [Fact]
    public async Task IdleWhileUnsupportedAndRecollectsWhenThePreferenceChanges()
    {
        var store = new MemoryAssessmentStore();
        var clock = new FakeClock();
        var supported = false;
        var allowed = true;
        var collected = new List<bool>();
        var uploaded = new List<JsonObject>();
        // Arguments: store, collect and upload delegates, the supported and allowed checks, clock,
        // jitter 0.5 and an interval of 10 minutes.
        var schedule = new ServiceAvailabilitySchedule(store,
            (_, _) =>
            {
                collected.Add(allowed);
                var payload = new JsonObject
                {
                    ["collectedAt"] = clock.Now.ToString("O"), ["intervalMinutes"] = 10, ["localAllowed"] = allowed,
                    ["results"] = new JsonArray(new JsonObject { ["status"] = "SUCCESS", ["data"] = new JsonObject { ["availability"] = "AVAILABLE" } })
                };
                allowed = false; // the operator pauses local monitoring while the collection runs
                return Task.FromResult(payload);
            },
            (_, payload, _) => { uploaded.Add(payload); return Task.FromResult(true); },
            () => supported, () => allowed, clock.Read, () => 0.5, 10);

        // While unsupported, Tick neither collects nor writes the store.
        await schedule.Tick("agent-1", CancellationToken.None);
        Assert.Null(store.Value);
        Assert.Empty(collected);

        supported = true;
        await schedule.Tick("agent-1", CancellationToken.None);
        // The first collection saw allowed true, but the preference flipped during it, so the
        // schedule collected again with false. Only that second result was uploaded.
        Assert.Equal([true, false], collected);
        var sent = uploaded.Single();
        Assert.False(sent["localAllowed"]!.GetValue<bool>());
        // The upload is stamped with the running agent's version.
        Assert.Equal(AgentVersion.Current, sent["agentVersion"]!.GetValue<string>());
        Assert.Equal("PAUSED", schedule.Diagnostics.Status);
        // After success the next run is 10 + 0.5 = 10.5 minutes out with no failures or pending
        // payload.
        Assert.Equal((clock.Now.AddMinutes(10.5), 0, (JsonObject?)null), (store.Value!.NextAttempt, store.Value.Failures, store.Value.Pending));
    }

    [Fact]
    public void IntervalBounds()
    {
        // Jitter is clamped to 0..1 minute: -1 adds nothing and 2 adds one minute (60 becomes 61).
        // Intervals outside 10-60 minutes throw.
        Assert.Equal(TimeSpan.FromMinutes(10), ServiceAvailabilitySchedule.Interval(10, -1));
        Assert.Equal(TimeSpan.FromMinutes(61), ServiceAvailabilitySchedule.Interval(60, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => ServiceAvailabilitySchedule.Interval(9, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => ServiceAvailabilitySchedule.Interval(61, 0));
    }
}

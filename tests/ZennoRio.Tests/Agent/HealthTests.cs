/*
 * Exercises HealthCollector, which runs probes through an IWindowsProvider, folds the results into
 * one observation per key and attaches light telemetry with derived meters. It also covers
 * DailyHealth, which schedules health uploads with doubling backoff and resends the pending
 * payload. The shared fake provider returns a valid boolean, a non-boolean, a duplicated key and a
 * throwing probe. That way one collection shows each route by which an observation becomes
 * UNKNOWN.
 */
using System.Text.Json.Nodes;
using ZennoRio.Security.Agent;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Tests.Agent;

/// <summary>
/// Forwards every Read to the supplied delegate, so a test can script per-probe results, including
/// throwing or blocking.
/// </summary>
sealed class FakeProvider(Func<ProbeCode, IReadOnlyList<ObservationCandidate>> read) : IWindowsProvider
{
    public IReadOnlyList<ObservationCandidate> Read(ProbeCode probe) => read(probe);
}

public class HealthTests
{
    /// <summary>
    /// Firewall yields one good boolean, one string where a boolean is expected and one extra key.
    /// Encryption reports the same key twice, Antivirus throws and every other probe returns
    /// nothing.
    /// </summary>
    static readonly IWindowsProvider Windows = new FakeProvider(probe => probe switch
    {
        ProbeCode.Firewall => [ObservationCandidate.Known("firewall.public.enabled", true), ObservationCandidate.Known("firewall.domain.enabled", "yes"),
            ObservationCandidate.Known("firewall.inbound_policy", "BLOCK")],
        ProbeCode.Encryption => [ObservationCandidate.Known("encryption.bitlocker.enabled", false), ObservationCandidate.Known("encryption.bitlocker.enabled", true)],
        ProbeCode.Antivirus => throw new UnauthorizedAccessException(),
        _ => []
    });

    /// <summary>
    /// Light telemetry with memory totals of 1000 and 250 available; the collector derives RAM use
    /// from these.
    /// </summary>
    static JsonObject Light() => new()
    {
        ["collectedAt"] = "2026-12-01T10:00:00+00:00", ["status"] = "PARTIAL", ["cpuPercent"] = 17.5,
        ["memory"] = new JsonObject { ["totalBytes"] = 1000, ["availableBytes"] = 250 },
        ["sensorTelemetry"] = new JsonObject { ["providers"] = new JsonArray(new JsonObject { ["source"] = "windows_api", ["status"] = "SUCCESS", ["errorCode"] = null, ["collectedAt"] = "2026-12-01T10:00:00+00:00" }) }
    };

    [Fact]
    public async Task CollectGivesOneObservationPerKeyAndLightTelemetry()
    {
        var collector = new HealthCollector(new HealthProvider(Windows), lightTelemetry: _ => Task.FromResult(Light()));
        var payload = await collector.Collect(CancellationToken.None);

        Assert.True(DateTimeOffset.TryParse(payload["collectedAt"]!.GetValue<string>(), out _));
        var observations = payload["observations"]!.AsArray().Select(o => o!.AsObject()).ToArray();
        // Keys come out one each and in exactly the order of HealthCollector.Keys, including keys
        // no probe reported.
        Assert.Equal(HealthCollector.Keys, observations.Select(o => o["key"]!.GetValue<string>()));
        string Status(string key) => observations.Single(o => o["key"]!.GetValue<string>() == key)["assessmentStatus"]!.GetValue<string>();
        Assert.Equal("OBSERVED", Status("firewall.public.enabled"));
        Assert.True(observations.Single(o => o["key"]!.GetValue<string>() == "firewall.public.enabled")["value"]!.GetValue<bool>());
        Assert.Equal("UNKNOWN", Status("firewall.domain.enabled"));      // not a boolean
        Assert.Equal("UNKNOWN", Status("encryption.bitlocker.enabled")); // reported twice
        Assert.Equal("UNKNOWN", Status("antivirus.enabled"));            // probe threw
        Assert.Equal(17.5, payload["lightTelemetry"]!["cpuPercent"]!.GetValue<double>());

        // Diagnostics hold one status per field, 18 here, mirroring the observation statuses.
        Assert.Equal(18, collector.LastDiagnostics!.Fields.Count);
        Assert.Equal("OBSERVED", collector.LastDiagnostics.Fields["firewall.public.enabled"]);
        Assert.Equal(("PARTIAL", "windows_api"), (collector.LastPerformance!.NativeStatus, collector.LastPerformance.Sensors.Single().Source));
        // RAM is the used share: (1000 - 250) / 1000 * 100 = 75; CPU is taken as given.
        Assert.Equal((17.5, 75d), (collector.LastMeters!.Cpu, collector.LastMeters.Ram));
    }

    [Fact]
    public async Task LightFailureReplacesAThrowingLightCollectorAndNullIsOmitted()
    {
        var failed = new HealthCollector(Windows, lightTelemetry: _ => throw new IOException(), lightFailure: () => new JsonObject { ["status"] = "FAILED" });
        Assert.Equal("FAILED", (await failed.Collect(CancellationToken.None))["lightTelemetry"]!["status"]!.GetValue<string>());
        var none = new HealthCollector(Windows, lightTelemetry: _ => Task.FromResult<JsonObject>(null!));
        Assert.False((await none.Collect(CancellationToken.None)).ContainsKey("lightTelemetry"));
    }

    [Fact]
    public async Task ProbeStillRunningIsNotRepeated()
    {
        var calls = 0;
        var gate = new ManualResetEventSlim();
        // The firewall probe blocks on the gate until the test releases it.
        var slow = new FakeProvider(probe => { if (probe == ProbeCode.Firewall) { Interlocked.Increment(ref calls); gate.Wait(); } return []; });
        // With a 50 ms timeout the first Collect returns without the firewall results. The second
        // finds that probe still running, does not start it again and reports its key as UNKNOWN.
        var collector = new HealthCollector(slow, TimeSpan.FromMilliseconds(50));
        await collector.Collect(CancellationToken.None);
        var second = await collector.Collect(CancellationToken.None);
        gate.Set();
        Assert.Equal(1, calls);
        Assert.Equal("UNKNOWN", second["observations"]!.AsArray().Single(o => o!["key"]!.GetValue<string>() == "firewall.public.enabled")!["assessmentStatus"]!.GetValue<string>());
    }

    /// <summary>
    /// Minimal health body carrying only collectedAt.
    /// </summary>
    static JsonObject Payload(string at) => new() { ["collectedAt"] = at };

    [Fact]
    public async Task DailyHealthDueRetriesAndResendsPending()
    {
        var store = new MemoryHealthStore();
        var clock = new FakeClock();
        var collected = 0;
        var accept = false;
        var uploads = new List<JsonObject>();
        // Each collection stamps collectedAt a minute later than the one before, so a recollection
        // would be visible. Jitter is 1 and the interval is 5.
        var health = new DailyHealth(store, _ => Task.FromResult(Payload(clock.Now.AddMinutes(collected++).ToString("O"))),
            (_, payload, _) => { uploads.Add(payload); return Task.FromResult(accept); }, clock.Read, () => 1, 5);

        // Failures retry after 1, 2, 4 and 8 minutes, resending the same pending payload.
        foreach (var minutes in new[] { 1, 2, 4, 8, 8 })
        {
            await health.Tick("agent-1", CancellationToken.None);
            Assert.Equal(clock.Now.AddMinutes(minutes), store.Value!.NextAttempt);
            await health.Tick("agent-1", CancellationToken.None); // not due yet
            clock.Now = store.Value.NextAttempt!.Value;
        }
        // Five uploads of one instance from a single collection confirm that pending is resent,
        // not rebuilt.
        Assert.Equal(1, collected);
        Assert.Equal(5, uploads.Count);
        Assert.All(uploads, u => Assert.Same(uploads[0], u));

        // Success: next due from collectedAt + interval + jitter, pending cleared.
        accept = true;
        await health.Tick("agent-1", CancellationToken.None);
        var saved = store.Value!;
        // LastSuccess is taken from the payload's collectedAt, not from the tick time.
        Assert.Equal((DateTimeOffset.Parse(uploads[0]["collectedAt"]!.GetValue<string>()), 0, (JsonObject?)null), (saved.LastSuccess!.Value, saved.Failures, saved.Pending));
        Assert.Equal(clock.Now.AddMinutes(1), saved.NextAttempt); // collectedAt + 6 min lies in the past
        // Due reports the same moment that Tick stored.
        Assert.Equal(clock.Now.AddMinutes(1), DailyHealth.Due(saved, clock.Now));

        var fresh = new MemoryHealthStore();
        await new DailyHealth(fresh, _ => Task.FromResult(Payload(clock.Now.ToString("O"))), (_, _, _) => Task.FromResult(true), clock.Read, () => 0.5, 5)
            .Tick("agent-1", CancellationToken.None);
        // At jitter 0.5 the next run is collectedAt + 5 + 0.5 = 5.5 minutes, which lies in the
        // future here, so it is kept.
        Assert.Equal(clock.Now.AddMinutes(5.5), fresh.Value!.NextAttempt);
    }
}

/*
 * Periodically collects a network-services payload for the current agent id and uploads it,
 * keeping schedule state in an IAssessmentStore. Run loops once a minute, asks for the identity
 * and calls Tick. A semaphore serializes Tick, which skips work until the stored next-attempt
 * time. Before collecting, Tick saves a retry state, so an interruption still defers the next try.
 * A recently collected payload left pending is reused, and a successful upload resets failures and
 * schedules the next run.
 */
using System.Text.Json.Nodes;

namespace ZennoRio.Security.Agent;

public sealed class ServiceAvailabilitySchedule
{
    private IAssessmentStore store;
    private Func<string, CancellationToken, Task<JsonObject>> collect;
    private Func<string, JsonObject, CancellationToken, Task<bool>> upload;
    private Func<bool> supported;
    private Func<bool> localAllowed;
    private Func<DateTimeOffset> clock;
    private Func<double> random;
    private int intervalMinutes;
    private readonly SemaphoreSlim serial = new(1, 1);
    public ServiceAvailabilitySchedule(
        IAssessmentStore store,
        Func<string, CancellationToken, Task<JsonObject>> collect,
        Func<string, JsonObject, CancellationToken, Task<bool>> upload,
        Func<bool> supported,
        Func<bool> localAllowed,
        Func<DateTimeOffset> clock,
        Func<double> random,
        int intervalMinutes = 10)
    {
        (this.store, this.collect, this.upload, this.supported, this.localAllowed, this.clock, this.random, this.intervalMinutes) =
            (store, collect, upload, supported, localAllowed, clock, random, intervalMinutes);
    }
    public ServiceDiagnostics Diagnostics { get; private set; }
    /// <summary>
    /// Adds jitter, clamped to 0..1, to the base minutes; for example, 10 and 0.4 give 10.4
    /// minutes. A base outside 10..60 throws.
    /// </summary>
    public static TimeSpan Interval(int minutes, double jitter)
    {
        if (minutes < 10 || minutes > 60) throw new ArgumentOutOfRangeException(nameof(minutes));
        return TimeSpan.FromMinutes(minutes + Math.Clamp(jitter, 0, 1));
    }
    public async Task Tick(string id, CancellationToken ct)
    {
        if (!supported()) return;
        await serial.WaitAsync(ct);
        try
        {
            var now = clock();
            var state = await store.Load(ct);
            // A missing state, or one stored for another agent id, starts fresh and is due
            // immediately.
            if (state?.AgentId != id) state = new(id, now, null, 0, null);
            if (now < state.NextAttempt) return;
            // Moves the next attempt one interval ahead and counts a failure, capped at 3, before
            // any work. A crash or failure therefore waits out the interval.
            var retry = state with { NextAttempt = now + Interval(intervalMinutes, random()), Failures = Math.Min(3, state.Failures + 1), Pending = null };
            await store.Save(retry, ct);
            try
            {
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
                stop.CancelAfter(TimeSpan.FromMinutes(2));
                // Reuses the previous pending payload only if its collectedAt parses, is not in
                // the future, is at most two minutes old and its localAllowed matches the current
                // setting. For example, a payload from 90 seconds ago is reused, while one from 3
                // minutes ago is recollected.
                var payload = state.Pending;
                var at = payload?["collectedAt"]?.GetValue<string>();
                if (payload == null || !DateTimeOffset.TryParse(at, out var saved) ||
                    saved > now || now - saved > TimeSpan.FromMinutes(2) ||
                    payload["localAllowed"]?.GetValue<bool>() != localAllowed())
                    payload = await collect(id, stop.Token);
                // Collects once more if the setting changed during collection.
                if (payload["localAllowed"]?.GetValue<bool>() != localAllowed())
                    payload = await collect(id, stop.Token);
                payload["agentVersion"] = AgentVersion.Current;
                Diagnostics = ServiceDiagnostics.Read(payload);
                AgentDiagnosticEvents.Record(
                    "NetworkServices",
                    "NETWORK_SERVICES",
                    Diagnostics.Status);
                retry = retry with { Pending = payload };
                await store.Save(retry, ct);
                // A rejected upload leaves the retry state, including this payload, in the store.
                if (!await upload(id, payload, stop.Token)) return;
                var finished = clock();
                // Success records the finish time, clears failures and the pending payload, and
                // schedules one interval after finishing.
                await store.Save(new(id, finished + Interval(intervalMinutes, random()), finished, 0, null), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch
            {
                Diagnostics = new(clock(), "FAILED", intervalMinutes, 0, 0, "COLLECTION_ERROR");
                AgentDiagnosticEvents.Record(
                    "NetworkServices",
                    "NETWORK_SERVICES",
                    "FAILED",
                    reason: "COLLECTION_ERROR");
            }
        }
        finally { serial.Release(); }
    }
    public async Task Run(Func<string> identity, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var id = identity();
                // With no identity, nothing is collected this round.
                if (id != null) await Tick(id, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch
            {
                AgentDiagnosticEvents.Record(
                    "NetworkServices",
                    "NETWORK_SERVICES",
                    "FAILED",
                    reason: "COLLECTION_ERROR");
            }
            // Always waits one minute between ticks; Tick decides from stored state whether work
            // is due.
            try { await delay(TimeSpan.FromMinutes(1), ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }
}

/*
 * Drives a periodic collect-and-upload cycle for one agent identity, persisting each step through
 * the store so a restart resumes where it stopped. Run polls every minute and calls Tick. Tick and
 * RequestInitial share one semaphore, so their loads and saves never interleave within an
 * instance. When an attempt is due, Tick saves a backed-off failure state first, collects a new
 * payload or reuses the pending one, saves it, uploads it, and on success stores a clean state
 * scheduled one interval ahead.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Security.Agent;

public sealed class AssessmentSchedule
{
    /// <summary>
    /// Freshly collected payloads are stamped with this value; under warmStart, a stored state
    /// below it counts as outdated.
    /// </summary>
    public const int CurrentObservationPolicy = 1;
    private readonly IAssessmentStore store;
    private readonly Func<CancellationToken, Task<JsonObject>> collect;
    private readonly Func<string, JsonObject, CancellationToken, Task<bool>> upload;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<double> random;
    private readonly int intervalMinutes;
    private readonly Action? reportFailure;
    private readonly Action<AssessmentState>? restore;
    private readonly bool warmStart;
    private bool restored;
    private readonly SemaphoreSlim serial = new(1, 1);
    public AssessmentSchedule(IAssessmentStore store, Func<CancellationToken, Task<JsonObject>> collect,
        Func<string, JsonObject, CancellationToken, Task<bool>> upload, Func<DateTimeOffset> clock,
        Func<double> random, int intervalMinutes = 60, Action? reportFailure = null,
        Action<AssessmentState>? restore = null, bool warmStart = false)
    {
        this.store = store; this.collect = collect; this.upload = upload; this.clock = clock;
        this.random = random; this.intervalMinutes = intervalMinutes; this.reportFailure = reportFailure;
        this.restore = restore; this.warmStart = warmStart;
    }
    public async Task<bool> RequestInitial(string id, CancellationToken ct)
    {
        await serial.WaitAsync(ct);
        try
        {
            var current = await store.Load(ct);
            // Only a missing state, or an untouched state for the same id, may be marked; anything
            // else returns false without saving.
            if (current != null && (current.AgentId != id || current.LastSuccess != null
                || current.Pending != null || current.Failures != 0 || current.InitialRequested))
                return false;
            await store.Save((current ?? new AssessmentState(id, clock())) with
            {
                NextAttempt = clock(), InitialRequested = true
            }, ct);
            return true;
        }
        finally { serial.Release(); }
    }
    /// <summary>
    /// Initial delay of 5 to 15 minutes; r is clamped to [0,1], so First(0.5) gives 10 minutes.
    /// </summary>
    public static TimeSpan First(double r) => TimeSpan.FromMinutes(5 + 10 * Math.Clamp(r, 0, 1));

    public static TimeSpan Next(double r, int intervalMinutes = 60)
        => TimeSpan.FromMinutes(intervalMinutes + 10 * Math.Clamp(r, 0, 1));

    /// <summary>
    /// A failure count of 0 waits 15 minutes, 1 waits 30, and 2 or more wait 60; Tick caps Failures
    /// at 2.
    /// </summary>
    public static TimeSpan Backoff(int failures) => TimeSpan.FromMinutes(failures <= 0 ? 15 : failures == 1 ? 30 : 60);
    public async Task Tick(string id, CancellationToken ct)
    {
        await serial.WaitAsync(ct);
        try { await tick(id, ct); }
        finally { serial.Release(); }
    }
    private async Task tick(string id, CancellationToken ct)
    {
        var s = await store.Load(ct);
        // A null state also lands here, since null never equals id; the new state waits 20 to 40
        // seconds under warmStart, otherwise First.
        if (s?.AgentId != id)
        {
            await store.Save(new AssessmentState(id,
                clock() + (warmStart ? TimeSpan.FromSeconds(20 + 20 * Math.Clamp(random(), 0, 1)) : First(random()))), ct);
            return;
        }
        if (!restored)
        {
            restored = true;
            restore?.Invoke(s);

            // Moves NextAttempt earlier, never later, when the stored inventory looks outdated and
            // nothing is pending or failing.
            if (warmStart && (s.ObservationPolicy < CurrentObservationPolicy
                              || s.Presentation is null
                              || !InventoryRefresh.Current(s.Presentation.At, clock())) &&
                s.Pending is null && s.Failures == 0)
            {
                var recovery = clock() + InventoryRefresh.RecoveryDelay(random());
                if (s.NextAttempt > recovery)
                {
                    s = s with { NextAttempt = recovery };
                    await store.Save(s, ct);
                }
            }
        }
        if (s.LastSuccess is { } last && s.Pending is null && s.Failures == 0)
        {
            // With the default interval, a clean state is due at most 70 minutes after its last
            // success, the jitter's upper bound.
            var due = last + Next(1, intervalMinutes);
            if (s.NextAttempt > due)
            {
                s = s with { NextAttempt = due };
                await store.Save(s, ct);
            }
        }
        if (clock() < s.NextAttempt) return;
        // Saved before collecting, so a crash or a throwing collect leaves the attempt counted as
        // a failure; Failures 0 becomes 1 with a 15-minute wait.
        AssessmentState rescheduled = s with { NextAttempt = clock() + Backoff(s.Failures), Failures = Math.Min(2, s.Failures + 1) };
        await store.Save(rescheduled, ct);
        JsonObject? result;
        try { result = s.Pending ?? await collect(ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { reportFailure?.Invoke(); return; }
        var requestedAt = InventoryRefresh.CapturedAt(result);
        try
        {
            // Only fresh payloads get the current policy; Presentation and Diagnostics keep their
            // previous values when the payload lacks the parts needed.
            rescheduled = rescheduled with
            {
                Pending = result,
                ObservationPolicy = s.Pending is null ? CurrentObservationPolicy : s.ObservationPolicy,
                Presentation = EndpointDisplayProjection.Inventory(result["windowsInventory"] as JsonObject) ?? s.Presentation,
                Diagnostics = (result["observations"] as JsonArray) is { } observations && requestedAt is { } capturedAt
                    ? AssessmentCollector.Diagnostics(observations, capturedAt,
                        result["windowsInventory"] as JsonObject) : s.Diagnostics
            };
            await store.Save(rescheduled, ct);
            restore?.Invoke(rescheduled);
            // A rejected upload leaves the pending payload and the raised failure count saved, so
            // the next due tick retries the same data.
            if (!await upload(id, result, ct)) return;
            // && binds before ||: after an older pending payload is sent, a short recovery delay
            // follows if its policy is outdated under warmStart or its capture time is stale.
            bool refreshSoon = s.Pending != null
                && (warmStart && rescheduled.ObservationPolicy < CurrentObservationPolicy
                    || requestedAt is { } at && !InventoryRefresh.Current(at, clock()));
            AssessmentState completed = new(id, clock() + (refreshSoon
                ? InventoryRefresh.RecoveryDelay(random()) : Next(random(), intervalMinutes)), clock(), 0, null,
                false, rescheduled.Presentation, rescheduled.Diagnostics, rescheduled.ObservationPolicy);
            await store.Save(completed, ct);
            restore?.Invoke(completed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
    }
    /// <summary>
    /// A null identity skips the tick; errors other than cancellation are dropped, so polling
    /// continues each minute until ct is cancelled.
    /// </summary>
    public async Task Run(Func<string?> identity, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var id = identity();
                if (id is not null) await Tick(id, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { }
            try { await delay(TimeSpan.FromMinutes(1), ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }
}

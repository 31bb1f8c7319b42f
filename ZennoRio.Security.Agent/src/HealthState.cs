/*
 * Persists per-agent daily-health state and drives a retrying upload schedule. Run calls Tick
 * about once a minute, and Tick uses Due to decide whether to act. Before doing any work it writes
 * a backoff marker, then collects a payload or reuses a pending one and uploads it. On success it
 * schedules the next upload from the payload's collectedAt time. Failures keep the payload and
 * lengthen the backoff, and a change of agent identity starts from fresh state.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace ZennoRio.Security.Agent;

/// <summary>Durable daily-health state bound to the agent identity.</summary>
public sealed record HealthState(string AgentId, DateTimeOffset? LastSuccess = null, DateTimeOffset? NextAttempt = null, int Failures = 0, JsonObject Pending = null);

/// <summary>Protected health state persistence.</summary>
public sealed class HealthStateStore : IHealthStateStore
{
    /// <summary>
    /// Storage and protection are delegated entirely to ProtectedAgentState.
    /// </summary>
    private readonly ProtectedAgentState<HealthState> inner;
    /// <summary>Create the store.</summary>
    public HealthStateStore(string path)
    => inner = new ProtectedAgentState<HealthState>(path);
    /// <inheritdoc />
    public Task<HealthState> Load(CancellationToken ct)
    => inner.Load(ct);
    /// <inheritdoc />
    public Task Save(HealthState state, CancellationToken ct)
    => inner.Save(state, ct);
}

/// <summary>Daily-health scheduler and reconciler.</summary>
public sealed class DailyHealth
{
    private readonly Func<CancellationToken, Task<JsonObject>> collect;
    private IHealthStateStore store;
    private readonly Func<string, JsonObject, CancellationToken, Task<bool>> upload;
    private readonly int intervalMinutes;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<double> random;

    /// <summary>Create the scheduler.</summary>
    public DailyHealth(IHealthStateStore store, Func<CancellationToken, Task<JsonObject>> collect, Func<string, JsonObject, CancellationToken, Task<bool>> upload, Func<DateTimeOffset> clock, Func<double> random, int intervalMinutes = 5)
    {
        this.store = store;
        this.collect = collect;
        this.upload = upload;
        this.clock = clock;
        this.random = random;
        this.intervalMinutes = intervalMinutes;
    }
    /// <summary>Due time = max(lastSuccess + 4 minutes or the minimum sentinel, the persistent attempt marker).</summary>
    public static DateTimeOffset Due(HealthState state, DateTimeOffset now)
    {
        var success = state.LastSuccess.HasValue ? state.LastSuccess.Value.AddMinutes(4) : DateTimeOffset.MinValue;
        // With no NextAttempt the retry term is now, so such a state is due unless a success
        // happened within the last four minutes.
        var retry = state.NextAttempt ?? now;
        return retry > success ? retry : success;
    }
    /// <summary>Run one cycle.</summary>
    public async Task Tick(string agentId, CancellationToken ct)
    {
        var state = await store.Load(ct);
        // State saved under another agent id is discarded.
        if (state?.AgentId != agentId)
            state = new HealthState(agentId);
        var now = clock();
        if (Due(state, now) > now)
            return;
        // The backoff marker is saved before any work, so a crash mid-attempt still delays the
        // next try: failures 0, 1, 2, 3 give 1, 2, 4, 8 minutes.
        var retry = state with { NextAttempt = now.AddMinutes(Math.Min(10, Math.Pow(2, Math.Min(state.Failures, 3)))) };
        await store.Save(retry, ct);
        try
        {
            // A pending payload from a failed attempt is reused, so a retry uploads the same data
            // and collectedAt; it is persisted before the upload.
            var payload = state.Pending ?? await collect(ct);
            retry = retry with { Pending = payload };
            await store.Save(retry, ct);
            if (!await upload(agentId, payload, ct))
                throw new IOException("Health upload unavailable");
            var collected = DateTimeOffset.Parse(payload["collectedAt"].GetValue<string>(), CultureInfo.InvariantCulture);
            // With the default interval of 5 the jitter factor is min(1, 1) = 1, so next lands 5
            // to 6 minutes after collectedAt; an interval of 2 gives a factor of 0.4 and a range
            // of 2 to 2.4 minutes.
            var next = collected.AddMinutes(intervalMinutes + Math.Min(1, intervalMinutes * 0.2) * Math.Clamp(random(), 0, 1));
            // If the computed time has already passed, the next attempt is one minute from now.
            if (next <= clock())
                next = clock().AddMinutes(1);
            // The fresh record clears Failures and Pending.
            await store.Save(new HealthState(agentId, collected, next), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation leaves the saved backoff marker in place without counting a failure.
            throw;
        }
        catch
        {
            // Any other error, including a false upload result or an unreadable collectedAt,
            // counts as a failure capped at 3 and keeps any pending payload.
            await store.Save(retry with { Failures = Math.Min(3, state.Failures + 1) }, ct);
        }
    }
    /// <summary>Long-running one-minute cadence loop.</summary>
    public async Task Run(Func<string> identity, Func<TimeSpan, CancellationToken, Task> delay, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A null identity skips the tick but the loop still waits.
                if (identity() is {} agentId)
                    await Tick(agentId, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch
            {
            }
            try
            {
                await delay(TimeSpan.FromMinutes(1), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
        }
    }
}

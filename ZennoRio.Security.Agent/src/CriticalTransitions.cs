/*
 * Tracks three security-setting families for one agent and turns collected boolean readings into
 * confirmed states plus one-off ADVERSE or HEALTHY signals. Each signal is saved as pending before
 * it is sent, so a failed send is retried on a later Tick. Tick loads the store and resets it when
 * the agent id changes. For each family it then retries any pending signal, evaluates the fresh
 * reading, saves, and tries to send. Cycle runs a heartbeat and a watch callback so that a failure
 * in one does not stop the other.
 */
namespace ZennoRio.Security.Agent;

/// <summary>Non-blocking critical-signal production plus on-demand transition reconciliation.</summary>
public sealed class CriticalTransitions
{
    /// <summary>Canonical family-to-reason mapping.</summary>
    public static readonly Dictionary<string, string> Families = new()
    {
        ["antivirus.enabled"] = "ANTIVIRUS_DISABLED",
        ["antivirus.realtime"] = "ANTIVIRUS_REALTIME_DISABLED",
        ["firewall.public.enabled"] = "PUBLIC_FIREWALL_DISABLED",
    };

    private ISignalStore store;
    private Func<CancellationToken, Task<Dictionary<string, bool?>>> collect;
    private Func<string, CriticalSignal, CancellationToken, Task<bool>> send;
    private Func<DateTimeOffset> clock;
    /// <summary>Create the reconciler.</summary>
    public CriticalTransitions(ISignalStore store, Func<CancellationToken, Task<Dictionary<string, bool?>>> collect, Func<string, CriticalSignal, CancellationToken, Task<bool>> send, Func<DateTimeOffset> clock)
    { this.store = store; this.collect = collect; this.send = send; this.clock = clock; }

    /// <summary>
    /// Any exception other than a cancellation requested through ct becomes a false result, so one
    /// failing send does not abort the rest of the tick.
    /// </summary>
    private async Task<bool> TrySend(string id, CriticalSignal signal, CancellationToken ct)
    { try { return await send(id, signal, ct); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch { return false; } }

    /// <summary>One critical-path cycle.</summary>
    public async Task Tick(string id, CancellationToken ct)
    {
        var state = await store.Load(ct);
        // A missing state, or one saved for another agent, is replaced with empty family state.
        if (state?.AgentId != id)
        {
            state = new SignalState(id, new());
            await store.Save(state, ct);
        }
        var values = await collect(ct);
        foreach (var (key, reason) in Families)
        {
            // Stored family state is keyed by the reason string, not by the reading key.
            var family = state.Families.GetValueOrDefault(reason) ?? new FamilyState(null, 0, null);
            if (family.Pending != null)
            {
                // While an earlier signal is undelivered, the family is skipped entirely: no new
                // reading is evaluated and the signal stays queued for the next tick.
                if (!await TrySend(id, family.Pending, ct))
                    continue;
                family = family with { Pending = null };
                state.Families[reason] = family;
                await store.Save(state, ct);
            }
            var value = values.GetValueOrDefault(key);
            if (value is null)
                family = family with { HealthyCount = 0 };
            else if (value == false)
            {
                // ADVERSE is emitted only on the transition into false, including for a family
                // never seen before (Confirmed null); repeated false readings just reset the
                // healthy streak.
                if (family.Confirmed != false)
                    family = new FamilyState(false, 0, new CriticalSignal(Guid.NewGuid().ToString(), reason, "ADVERSE", clock(), AgentVersion.Collector));
                else
                    family = family with { HealthyCount = 0 };
            }
            else if (family.Confirmed == false)
            {
                // Recovery needs two consecutive true readings: with Confirmed false, readings
                // true then true give HealthyCount 1 then 2, and 2 emits HEALTHY; a null or false
                // reading in between resets the count to 0.
                var healthyCount = family.HealthyCount + 1;
                family = healthyCount < 2 ? family with { HealthyCount = healthyCount } : new FamilyState(true, 0, new CriticalSignal(Guid.NewGuid().ToString(), reason, "HEALTHY", clock(), AgentVersion.Collector));
            }
            else
                family = new FamilyState(true, 0, null);
            state.Families[reason] = family;
            // Saving before sending keeps the signal and its Guid, so it can be retried if the
            // send fails or the process stops.
            await store.Save(state, ct);
            if (family.Pending != null && await TrySend(id, family.Pending, ct))
            {
                state.Families[reason] = family with { Pending = null };
                await store.Save(state, ct);
            }
        }
    }

    /// <summary>Run the heartbeat and then the watch, isolating failures of each.</summary>
    public static async Task<bool> Cycle(Func<Task<bool>> heartbeat, Func<Task> watch)
    {
        var ok = false;
        try
        {
            // A throwing heartbeat counts as false, and watch still runs afterwards.
            ok = await heartbeat();
        }
        catch
        {
        }
        try
        {
            await watch();
        }
        catch
        {
        }
        return ok;
    }
}

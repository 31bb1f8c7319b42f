/*
 * Schedules a recurring bind attempt for the agent in "SITE_NETWORK" mode, with backoff kept in
 * the assessment store. Run polls identity once a minute and calls Tick, which skips the attempt
 * until the stored NextAttempt time has passed.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Security.Agent;

public sealed class EgressSchedule(
    IAssessmentStore store,
    Func<string, CancellationToken, Task<bool>> bind,
    Func<DateTimeOffset> now,
    Func<double> random)
{
    /// <summary>
    /// r is clamped to [0,1], giving 330 to 390 minutes; r = 0.5 gives 360 minutes.
    /// </summary>
    public static TimeSpan Next(double r) => TimeSpan.FromMinutes(330 + 60 * Math.Clamp(r, 0, 1));
    public async Task Tick(string id, string mode, CancellationToken ct)
    {
        if (mode != "SITE_NETWORK") return;
        AssessmentState? state = await store.Load(ct);
        // A new or different agent ID resets the state and sets the first attempt one minute from
        // now.
        if (state?.AgentId != id) { await store.Save(new AssessmentState(id, now().AddMinutes(1), null, 0, null, false, null, null, 0), ct); return; }
        if (state.NextAttempt > now()) return;
        // The backoff is saved before bind runs, so a throw or false result keeps it. The delay is
        // min(6, 2^min(3, failures)) hours: 1, 2, 4, then 6.
        await store.Save(state with { NextAttempt = now() + TimeSpan.FromHours(Math.Min(6, 1 << Math.Min(3, state.Failures))), Failures = Math.Min(3, state.Failures + 1) }, ct);
        // Only a true result resets Failures and schedules the next attempt with Next.
        try { if (await bind(id, ct)) await store.Save(new AssessmentState(id, now() + Next(random()), now(), 0, null, false, null, null, 0), ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
    }
    public async Task Run(Func<(string? Id, string? Mode)> identity, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { var id = identity(); if (id.Id != null && id.Mode != null) await Tick(id.Id, id.Mode, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch { }
            try { await Task.Delay(TimeSpan.FromMinutes(1), ct); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }
}

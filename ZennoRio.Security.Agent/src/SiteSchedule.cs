/*
 * Runs a periodic collect-and-upload cycle for one site network id, with state persisted through
 * the store. Run asks for the identity once a minute and calls Tick. Tick resets the schedule when
 * the id, location or revision changes. Otherwise, once NextAttempt is due, it collects a
 * snapshot, checks the configuration again and uploads. State is saved before each step that can
 * fail, so an interrupted attempt keeps its backoff, and a payload that was collected but not sent
 * is retried without being collected again.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZennoRio.SecurityCheck;

namespace ZennoRio.Security.Agent;

public sealed class SiteSchedule(ISiteStore store, Func<string, CancellationToken, Task<SiteConfiguration?>> config, Func<string, CancellationToken, Task<SiteScope?>> prepare, Func<SiteScope, string, CancellationToken, Task<JsonObject>> collect, Func<string, JsonObject, CancellationToken, Task<bool>> upload, Func<DateTimeOffset> now, Func<double> random, int intervalMinutes = 10, Action<JsonObject?>? restore = null, bool warmStart = false)
{
    /// <summary>
    /// Clamping r keeps the first delay between 1 and 2 minutes; for example, r = 0.5 gives 1.5
    /// minutes.
    /// </summary>
    public static TimeSpan First(double r) => TimeSpan.FromMinutes(1 + Math.Clamp(r, 0, 1));
    /// <summary>
    /// The delay runs from the interval to the interval plus 5 minutes; with the default of 10, r =
    /// 0.4 gives 12 minutes.
    /// </summary>
    public static TimeSpan Next(double r, int intervalMinutes = 10) => TimeSpan.FromMinutes(intervalMinutes + 5 * Math.Clamp(r, 0, 1));
    /// <summary>
    /// 0 or fewer failures give 1 hour, 1 gives 2, 2 gives 4, and 3 or more give 6.
    /// </summary>
    public static TimeSpan Backoff(int failures) => TimeSpan.FromHours(failures switch { <= 0 => 1, 1 => 2, 2 => 4, _ => 6 });
    public async Task Tick(string id, string mode, CancellationToken ct)
    {
        if (mode != "SITE_NETWORK")
        {
            return;
        }
        var c = await config(id, ct);
        var state = await store.Load(ct);
        var binding = id + ":" + c.LocationId;
        // The binding is left as it is, so the "DISABLED" revision no longer matches once the site
        // is enabled again, and the next tick reschedules while keeping the salt.
        if (!c.Enabled || string.IsNullOrEmpty(c.LocationId))
        {
            if (state != null)
            {
                await store.Save(state with { Revision = "DISABLED", Pending = null }, ct);
            }
            return;
        }
        var same = state?.Binding == binding;
        // A new binding gets a fresh 32-byte random salt. A new revision on the same binding keeps
        // the salt and the pinned scope. Either way the tick stops here with the first attempt 1
        // to 2 minutes away.
        if (!same || state!.Revision != c.Revision)
        {
            var salt = same ? state.Salt : Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            await store.Save(new(binding, c.Revision, salt!, now() + First(random()), PinnedScope: same ? state.PinnedScope : null!), ct);
            return;
        }
        if (warmStart && state.RuntimeVersion != AgentVersion.Current)
        {
            state = state with { RuntimeVersion = AgentVersion.Current };
            // A state that has never collected anything is brought forward and has its failures
            // cleared after an upgrade.
            if (state.Pending == null && state.LastSnapshot == null)
            {
                state = state with { NextAttempt = now() + First(random()), Failures = 0 };
            }
            await store.Save(state, ct);
        }
        if (state.LastSnapshot is { } snapshot)
        {
            // The restore callback runs on every enabled tick, even when no attempt is due yet.
            restore?.Invoke(snapshot);
        }
        if (state.NextAttempt > now())
        {
            return;
        }
        // The backoff is saved before the attempt so that a crash or failure leaves it in place.
        // For example, Failures = 1 schedules the next try 2 hours out and stores 2.
        var next = state with { NextAttempt = now() + Backoff(state.Failures), Failures = Math.Min(3, state.Failures + 1) };
        await store.Save(next, ct);
        try
        {
            var pending = next.Pending;
            if (pending is null)
            {
                var scope = await prepare(next.PinnedScope, ct);
                if (scope is null)
                {
                    return;
                }
                // Services are scanned if they never were or the last scan is at least 1 hour old.
                scope = scope with { ScanServices = next.LastServiceScan is null || now() - next.LastServiceScan >= TimeSpan.FromHours(1), IncludeNames = c.NameEnrichmentVersion == 1 };
                next = next with { PinnedScope = scope.Identity };
                await store.Save(next, ct);
                // The stop token ends the collection after 180 seconds, on any change to the
                // configuration, or after two probe failures in a row.
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
                async Task RenewAsync()
                {
                    var consecutiveFailures = 0;
                    while (!stop.IsCancellationRequested)
                    {
                        try
                        {
                            // The configuration is polled every 3 seconds, and each probe has its
                            // own 3-second timeout.
                            await Task.Delay(3000, stop.Token);
                            using var probe = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                            probe.CancelAfter(3000);
                            var current = await config(id, probe.Token);
                            consecutiveFailures = 0;
                            if (!current.Enabled || current.LocationId != c.LocationId || current.Revision != c.Revision)
                            {
                                stop.Cancel();
                                break;
                            }
                        }
                        catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                        catch { if (++consecutiveFailures >= 2) { stop.Cancel(); break; } }
                    }
                }
                stop.CancelAfter(TimeSpan.FromSeconds(180));
                var renew = RenewAsync();
                try
                {
                    pending = await collect(scope, next.Salt, stop.Token);
                }
                finally
                {
                    stop.Cancel();
                    // Awaiting the renew task ensures it has finished before the stop source is
                    // disposed.
                    await renew;
                }
                next = next with { Pending = pending };
                // Persisting Pending lets a later tick upload it after a failure.
                await store.Save(next, ct);
            }
            var verify = await config(id, ct);
            // If the configuration changed during collection, the payload is dropped, and the
            // "DISABLED" revision forces a reset on the next tick.
            if (!verify.Enabled || verify.LocationId != c.LocationId || verify.Revision != c.Revision)
            {
                await store.Save(next with { Pending = null, Revision = "DISABLED" }, ct);
                return;
            }
            if (await upload(id, pending!, ct))
            {
                // On success the failures are reset and the normal interval applies;
                // LastServiceScan moves forward when "servicesChecked" is true or missing.
                await store.Save(next with { Pending = null, LastSnapshot = pending!.DeepClone().AsObject(), Failures = 0, LastSuccess = now(), NextAttempt = now() + Next(random(), intervalMinutes), LastServiceScan = pending["servicesChecked"]?.GetValue<bool>() ?? true ? now() : next.LastServiceScan }, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation from the caller propagates. Any other error, including the stop
            // timeout, ends the tick with its backoff already saved.
            throw;
        }
        catch { return; }
    }
    public async Task Run(Func<(string? Id, string? Mode)> identity, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var (id, mode) = identity();
                if (id is not null && mode is not null)
                {
                    await Tick(id, mode, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; } catch { }
            // Cancellation during this delay throws out of Run.
            await Task.Delay(TimeSpan.FromMinutes(1), ct);
        }
    }
}

/*
 * Runs one collection pass over the modules that the session's scan plan marks as selected, and
 * checks the recorded consents before, during and after the work. Modules run at most two at a
 * time under one shared deadline, while a background poll of the session can cancel the whole pass
 * if consent is withdrawn or the link fails. Readings blocked for lack of permission may then be
 * retried once with elevation through the isolated runner and merged into the first results. The
 * final set is validated, queued on the session in catalog order and returned, and every consent
 * failure surfaces as a CONSENT_REQUIRED fault with status 403.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Providers;
using ZennoRio.SecurityCheck.Contracts;
using ZennoRio.SecurityCheck.Core;

namespace ZennoRio.SecurityCheck.Collectors;

// Runs the permitted modules under the concurrency limit (SEC 11.2) and the adaptive timeout.
public sealed class CollectorOrchestrator
{
    /// <summary>
    /// Initial and maximum count of the semaphore that gates RunOneAsync, so at most two modules
    /// call the runner at once.
    /// </summary>
    public const int MaximumParallelism = 2;

    private readonly CheckSession session;
    private readonly ICollectorRunner runner;

    // SEC 7.2: the user's consent to a public-network scan of the detected primary endpoint addresses.
    public Func<CancellationToken, Task<NetworkSelection>>? NetworkDecision { get; set; }
    /// <summary>
    /// Raised under a lock with the module, a status or stage text, and the overall weighted
    /// percent scaled to seven tenths.
    /// </summary>
    public event Action<string, string, int>? Progress;

    public CollectorOrchestrator(CheckSession session, ICollectorRunner runner)
    {
        this.session = session;
        this.runner = runner;
    }

    /// <summary>
    /// requestElevation is called only when blocked keys exist and no transient fault was seen, and
    /// only a true answer allows the elevated retry.
    /// </summary>
    public async Task<IReadOnlyList<CollectorResult>> CollectAsync(Func<Task<bool>> requestElevation, CancellationToken cancellationToken)
    {
        var progressLock = new object();
        var resume = await session.GetAsync("resume");
        var consents = resume["consents"];
        // Endpoint consent is the precondition for everything, and a missing consents node counts
        // as no consent.
        if (consents is null || !WireJson.Flag(consents["ENDPOINT_SCAN"]))
            throw new ApiFault("CONSENT_REQUIRED", 403);
        // Only selected modules known to CollectorCatalog.Modules survive, so unknown names in the
        // plan are dropped without failing.
        var modules = WireJson.Items(resume["scanPlan"]!["modules"])
            .Where(m => WireJson.Flag(m["selected"]) && CollectorCatalog.Modules.Contains(WireJson.Text(m["module"])))
            .Select(m => WireJson.Text(m["module"])).ToArray();
        // ENDPOINT is mandatory, and a plan without it is treated like missing consent.
        if (!modules.Contains("ENDPOINT"))
            throw new ApiFault("CONSENT_REQUIRED", 403);
        // SEC 7.2: detected addresses are probed only under the recorded consent.
        NetworkSelection? network = null;
        // The network decision is requested only when all four conditions hold. Otherwise network
        // stays null and the NETWORK module later reports NOT_SUPPORTED.
        if (modules.Contains("NETWORK") && WireJson.Flag(consents["NETWORK_SCAN"])
            && WireJson.Flag(resume["scope"]?["businessNetworkConfirmed"]) && NetworkDecision is not null)
            network = await NetworkDecision(cancellationToken);
        // The isolated runner receives the selection, including null, before any module starts.
        if (runner is IsolatedCollectorRunner isolated) isolated.NetworkSelection = network;
        CancellationTokenSource? budget = null;
        SemaphoreSlim? parallel = null;
        ConcurrentDictionary<string, CollectorResult> collected;
        WeightedProgress weights;
        bool revoked;
        bool offline;
        // stop is the pass-wide kill switch, cancelled by the consent monitor, by a deselected
        // module or by a transient fault.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // budget is linked to stop and so to the caller's token, so every module token ends at
            // the first of deadline, revocation, link loss or caller cancellation.
            budget = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            budget.CancelAfter(TimeSpan.FromSeconds(network is null ? 60 : 240));   // SEC 11.3, Section 7.2
            parallel = new SemaphoreSlim(MaximumParallelism);
            collected = new();
            revoked = false;
            offline = false;
            // Weights come from the selected modules, so the percent reaches full value only once
            // every one of them has reported fraction 1.
            weights = new WeightedProgress(ModuleCatalog.Weights(modules));
            if (runner is IsolatedCollectorRunner monitored)
                monitored.NetworkProgress = NetworkStage;
            // Consent is watched continuously so a revocation reaches into work already
            // under way; collectors end on their own when their section is done, so only
            // the complete set of consented sections counts as a successful pass.
            var consentWatch = MonitorConsentAsync(stop);
            try
            {
                // RunOneAsync records timeouts and link loss itself, so only revocation or caller
                // cancellation makes this await throw.
                await Task.WhenAll(modules.Select(RunOneAsync));
            }
            catch (OperationCanceledException) when (revoked && !cancellationToken.IsCancellationRequested)
            {
                throw new ApiFault("CONSENT_REQUIRED", 403);
            }
            finally
            {
                // Cancelling stop also ends the monitor's pending delay, so awaiting it returns
                // promptly and no poll outlives the pass.
                stop.Cancel();
                await consentWatch;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // This catches a revocation seen after the last task finished and any module that left
            // no entry; for example, three selected modules with two results fail here.
            if (revoked || collected.Count != modules.Length)
                throw new ApiFault("CONSENT_REQUIRED", 403);
            var results = collected.Values.ToList();

            // SEC 11.2, 15.1: blocked system information is retried once, elevated
            // and interactive; only what still carries the reason remains.
            var blocked = results.SelectMany(r => r.Observations)
                .Where(o => o.Reason == SafeReason.PERMISSION_REQUIRED
                    && ProbeCatalog.All.Any(p => p.MayRequireElevation && p.Keys.Contains(o.Key)))
                .Select(o => o.Key).ToHashSet();
            // Elevation is skipped when a transient fault was seen, when nothing is blocked, or
            // when the prompt returns false, and the results then pass on unchanged.
            if (!offline && blocked.Count > 0 && await requestElevation())
            {
                var refreshed = await session.GetAsync("resume");
                var renewed = refreshed["consents"];
                if (renewed is null || !WireJson.Flag(renewed["ENDPOINT_SCAN"]))
                    throw new ApiFault("CONSENT_REQUIRED", 403);
                if (runner is IsolatedCollectorRunner elevated)
                {
                    // Only modules with at least one blocked key are rerun, and the blocked set
                    // narrows each rerun to those keys.
                    var retry = results.Where(r => r.Observations.Any(o => blocked.Contains(o.Key)))
                        .Select(r => r.Module).ToArray();
                    // This source is linked only to the caller's token. It ends when the monitor
                    // or the finally block cancels it, not on a timer.
                    using var extraBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var consentMonitor = MonitorConsentAsync(extraBudget);
                    IReadOnlyList<CollectorResult> extra = [];
                    try
                    {
                        // A revocation or lost link during the retry cancels it without throwing
                        // here, and extra stays empty. A revocation is then rejected just below.
                        extra = await elevated.RunManyAsync(retry, elevated: true, blocked, extraBudget.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested
                        && (revoked || offline)) { }
                    finally
                    {
                        extraBudget.Cancel();
                        await consentMonitor;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    if (revoked) throw new ApiFault("CONSENT_REQUIRED", 403);
                    foreach (var r in extra)
                    {
                        // Each retried result replaces the entry of the same module in place, so
                        // the list order is kept.
                        var index = results.FindIndex(x => x.Module == r.Module);
                        var baseResult = results[index];
                        var observations = baseResult.Observations.Select(o =>
                        {
                            var better = r.Observations.FirstOrDefault(e => e.Key == o.Key);
                            // A retried observation wins only when it carries a value. For
                            // example, base A unknown and B=5 with retry A=7 and B=null gives A=7
                            // and B=5, and durations of 12 s and 4 s combine to 16 s.
                            return better is not null && better.Value is not null ? better : o;
                        }).ToArray();
                        // SEC 14.3: a retried module keeps both parts of its pass, so a
                        // partially available module is neither double counted nor lost.
                        results[index] = WindowsCollector.Result(
                            baseResult.Module, observations,
                            baseResult.DurationSeconds + r.DurationSeconds, r.WasElevated);
                    }
                }
            }
            // The retry may have consumed time or, transiently, withheld the answer;
            // upload only after one final confirmation that consent still stands.
            try
            {
                // This rechecks endpoint consent, and network consent when a selection was made. A
                // transient fault during the check is swallowed, so the upload still proceeds.
                var settled = await session.GetAsync("resume");
                var standing = settled["consents"];
                if (standing is null || !WireJson.Flag(standing["ENDPOINT_SCAN"]))
                    throw new ApiFault("CONSENT_REQUIRED", 403);
                if (network is not null)
                {
                    var netConsent = settled["consents"];
                    if (netConsent is null || !WireJson.Flag(netConsent["NETWORK_SCAN"]))
                        throw new ApiFault("CONSENT_REQUIRED", 403);
                }
            }
            catch (ApiFault transport) when (transport.IsTransient) { }
            // Server contract: SCAN_RESULT_STATUS_INVALID (SEC 17.4, 21.3).
            foreach (var r in results) foreach (var o in r.Observations)
                CollectorCatalog.Validate(o, r.Module);
            // Results are queued in the order of CollectorCatalog.Modules, whatever order they
            // finished in, each as module, wire-form observations and status. The returned list
            // keeps the collected order.
            session.QueueScan(results.OrderBy(r => Array.IndexOf(CollectorCatalog.Modules, r.Module))
                .Select(r => (r.Module, new JsonArray([.. r.Observations.Select(o => o.ToWire())]), r.Status)).ToArray());
            return results;
        }
        finally
        {
            // Runs on every exit path. Both monitors have already been awaited by then, so no poll
            // still uses stop.
            stop.Dispose();
            budget?.Dispose();
            parallel?.Dispose();
        }

        // Polls the session every 3 s; a withdrawn consent or a lost link stops the watched pass.
        async Task MonitorConsentAsync(CancellationTokenSource consentStop)
        {
            // The loop waits before each check, so the first check comes 3 s after start, and a
            // cancelled delay simply ends it. A transient fault marks the pass offline, any other
            // fault counts as revocation, and both cancel the watched source.
            try
            {
                while (!consentStop.IsCancellationRequested)
                {
                    await Task.Delay(3000, consentStop.Token);
                    var current = await session.GetAsync("resume");
                    var consents = current["consents"];
                    var endpointLeft = consents is null || !WireJson.Flag(consents["ENDPOINT_SCAN"]);
                    // Network consent matters only when a selection was made, and then the
                    // business network confirmation must also still stand.
                    var networkLeft = network is not null
                        && (consents is null || !WireJson.Flag(consents["NETWORK_SCAN"])
                            || !WireJson.Flag(current["scope"]?["businessNetworkConfirmed"]));
                    if (endpointLeft || networkLeft)
                    {
                        revoked = true;
                        consentStop.Cancel();
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ApiFault transport) { if (transport.IsTransient) offline = true; else revoked = true; consentStop.Cancel(); }
        }

        // Runs one module inside the semaphore and leaves a result, a timeout or
        // provider-unavailable entry, or a revocation. acquired ensures that a wait cancelled
        // before entry never releases a slot it did not take.
        async Task RunOneAsync(string module)
        {
            var acquired = false;
            try
            {
                // The wait honours the budget, so a module still queued at the deadline records a
                // timeout without running.
                await parallel!.WaitAsync(budget!.Token);
                acquired = true;
                // The plan is re-read for each module, so a module deselected since the start
                // cancels the whole pass as a revocation.
                var plan = await session.GetAsync("scan-plan");
                if (!WireJson.Items(plan["modules"]).Any(m => WireJson.Text(m["module"]) == module && WireJson.Flag(m["selected"])))
                {
                    revoked = true; stop.Cancel(); return;
                }
                Report(module, "RUNNING", .05);
                CollectorResult result;
                try
                {
                    // A module that was catalogued but not probed must never
                    // pretend to take a measurement.
                    result = module == "NETWORK" && network is null
                        ? Unavailable(module, SafeReason.NOT_SUPPORTED)
                        : await runner.RunAsync(module, false, null, budget.Token);
                }
                catch (OperationCanceledException)
                {
                    // SEC 13.1: cancel when the consent or the server link is revoked,
                    // keep everything already finished, never invent a value.
                    throw;
                }
                catch
                {
                    // Any other runner failure becomes a COLLECTION_ERROR result with every
                    // catalog key unknown, so one failing module does not stop the others.
                    result = Unavailable(module, SafeReason.COLLECTION_ERROR);
                }
                collected[module] = result;
                Report(module, result.Status, 1);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !revoked)
            {
                // TryAdd never overwrites a finished result. A timeout after a transient fault is
                // recorded as partial, and otherwise as total.
                collected.TryAdd(module, Unavailable(module,
                    offline ? SafeReason.TIMEOUT_PARTIAL : SafeReason.TIMEOUT_TOTAL));
            }
            catch (ApiFault transport) when (transport.IsTransient)
            {
                // Cancelling stop ends the remaining modules, and because offline is set first,
                // their timeouts record TIMEOUT_PARTIAL.
                offline = true; stop.Cancel();
                collected.TryAdd(module, Unavailable(module, SafeReason.PROVIDER_UNAVAILABLE));
            }
            finally
            {
                if (acquired) parallel!.Release();
            }
        }

        void Report(string module, string status, double fraction)
        {
            lock (progressLock!)
            {
                weights!.Set(module, fraction);
                // Integer arithmetic caps the reported value at 70: for example, 50 becomes 35 and
                // 99 becomes 69.
                Progress?.Invoke(module, status, weights.Percent * 7 / 10);
            }
        }

        // The network runner reports its own stages within the network section.
        void NetworkStage(string stage, double fraction) => Report("NETWORK", stage, fraction);
    }

    /// <summary>
    /// Builds a zero-duration, non-elevated result in which every catalog entry of the module is an
    /// Unknown observation carrying the reason. A module without catalog entries gets no
    /// observations.
    /// </summary>
    internal static CollectorResult Unavailable(string module, SafeReason reason) =>
        WindowsCollector.Result(module,
            CollectorCatalog.Entries.Where(e => e.Module == module)
                .Select(e => ObservationCandidate.Unknown(e.Key, reason)).ToArray(),
            0, false, reason);
}

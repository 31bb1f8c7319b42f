/*
 * Runs the requested local collector modules concurrently, bounded by a slot limit, an overall
 * deadline and a per-provider timeout, and records exactly one CollectorResult per module in a
 * shared concurrent dictionary. An optional second pass re-runs, with elevation, the modules whose
 * primary keys came back unknown for lack of permission, and merges the new observations over the
 * first pass. Areas then looks up each contract area's keys across all results, Findings applies
 * fixed per-area rules, and findings are reduced to one per family. ApplyBackupInventory reuses
 * the same area and deduplication steps after replacing only the BACKUP result.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Integrations;
using System.Text.Json.Nodes;
namespace ZennoRio.Security.Engine;
/// <summary>
/// When no options are passed, a default EngineOptions instance is used.
/// </summary>
public sealed class SecurityEngineV3(ICollectorRunner runner, EngineOptions? options = null) : ILocalSecurityEngine
{
    public const int Version = 3; public const string RuleCatalogVersion = "wp-engine-v3.0.0"; public const string ScoringRuleset = "wp-scanner-v3.0.0";
    /// <summary>
    /// This list is both the whitelist checked against requested modules and the set of modules
    /// backfilled into every result.
    /// </summary>
    public static readonly string[] LocalModules = SecurityEngineV2.LocalModules;
    private readonly EngineOptions settings = options ?? new();
    /// <summary>
    /// GetResult inside the continuation rethrows the detailed scan's own exception rather than an
    /// AggregateException, and the continuation runs on the completing thread.
    /// </summary>
    public Task<NormalizedSecuritySnapshot> ScanLocalAsync(CancellationToken cancellationToken = default) =>
        ScanLocalDetailedAsync(cancellationToken: cancellationToken).ContinueWith(t => t.GetAwaiter().GetResult().Snapshot, cancellationToken, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    public async Task<EngineScanResult> ScanLocalDetailedAsync(IEnumerable<string>? requestedModules = null,
        IReadOnlyDictionary<string, CollectorResult>? retainedResults = null, bool elevatedSecondPass = false,
        IProgress<ScanModuleProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        settings.Validate();
        DateTimeOffset started = DateTimeOffset.UtcNow;
        // A null selection means every local module; Distinct stops a module from being run twice
        // into the same dictionary slot.
        string[] modules = (requestedModules ?? LocalModules).Distinct().ToArray();
        // An empty selection or any name outside LocalModules is rejected before any collector
        // starts.
        if (modules.Length == 0 || modules.Any(m => !LocalModules.Contains(m))) throw new ArgumentException("Invalid local engine module selection.");
        using SemaphoreSlim slots = new(settings.MaximumConcurrency); using var hard = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        hard.CancelAfter(settings.EffectiveDeadline);
        ConcurrentDictionary<string, CollectorResult> results = new();
        // Every exit path writes a result for the module. When the deadline expires while waiting
        // for a slot, it returns before the try block, so no slot that was never acquired is
        // released.
        async Task ExecuteAsync(string module, bool elevated = false, IReadOnlySet<string>? keys = null)
        {
            // The filter separates deadline expiry (recorded as TIMEOUT) from caller cancellation,
            // which propagates out of the wait.
            try { await slots.WaitAsync(hard.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { results[module] = Result(module, SafeReason.TIMEOUT); progress?.Report(new(module, "FINISHED", "PARTIAL")); return; }
            progress?.Report(new(module, "STARTED", "RUNNING"));
            try
            {
                // Each collector gets its own token that fires at the provider timeout or when the
                // overall deadline or caller cancels.
                using var provider = CancellationTokenSource.CreateLinkedTokenSource(hard.Token); provider.CancelAfter(settings.EffectiveProviderTimeout);
                Task<CollectorResult> task; 
                // A synchronous throw from RunAsync is recorded as COLLECTION_ERROR; the finally
                // block still reports and releases the slot.
                try { task = runner.RunAsync(module, elevated, keys, provider.Token); } catch { results[module] = Result(module, SafeReason.COLLECTION_ERROR); return; }
                // The timed race enforces the timeout even for a collector that ignores its token;
                // if the deadline fires first, the delay completes cancelled and also counts as a
                // timeout.
                Task completed = await Task.WhenAny(task, Task.Delay(settings.EffectiveProviderTimeout, hard.Token));
                // The abandoned task keeps running, so Fault attaches an observer to its eventual
                // exception.
                if (completed != task) { provider.Cancel(); Fault(task); results[module] = Result(module, SafeReason.TIMEOUT); return; }
                try { results[module] = await task; }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { results[module] = Result(module, SafeReason.TIMEOUT); }
                catch { results[module] = Result(module, SafeReason.COLLECTION_ERROR); }
            }
            finally { progress?.Report(new(module, "FINISHED", results.TryGetValue(module, out var r) ? r.Status : "PARTIAL")); slots.Release(); }
        }
        // All modules start at once; the semaphore makes the excess wait.
        await Task.WhenAll(modules.Select(m => ExecuteAsync(m)));
        cancellationToken.ThrowIfCancellationRequested();
        if (elevatedSecondPass)
        {
            // Elevated second pass re-requests only primary keys that returned unknown due to elevation requirement.
            IReadOnlySet<string> primary = SecurityEngineContract.Current.PrimaryKeys;
            // Only modules with at least one primary key that is null with PERMISSION_REQUIRED are
            // retried, each paired with exactly those keys.
            var elevatedRequests = results.Where(p => p.Value.Observations.Any(o => primary.Contains(o.Key) && o.Value is null && o.Reason == SafeReason.PERMISSION_REQUIRED))
                .Select(p => new { p.Key, Keys = p.Value.Observations.Where(o => primary.Contains(o.Key) && o.Value is null && o.Reason == SafeReason.PERMISSION_REQUIRED).Select(o => o.Key).ToHashSet() }).ToArray();
            // An isolated runner receives every retried module in one call, together with the
            // union of all their keys. If the deadline ends that call, the batch stays empty and
            // the first-pass results stand.
            if (elevatedRequests.Length > 0 && runner is IsolatedCollectorRunner isolated)
            {
                CollectorResult[] batch = [];
                try { batch = await isolated.RunManyAsync(elevatedRequests.Select(x => x.Key).ToArray(), true, elevatedRequests.SelectMany(x => x.Keys).ToHashSet(), hard.Token); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
                foreach (var result in batch) results[result.Module] = Merge(results[result.Module], result);
            }
            else foreach (var request in elevatedRequests)
                {
                    // The first-pass result is captured because ExecuteAsync overwrites the
                    // dictionary entry.
                    CollectorResult before = results[request.Key];
                    await ExecuteAsync(request.Key, true, request.Keys);
                    results[request.Key] = Merge(before, results[request.Key]);
                }
        }
        // Modules not run in this scan take a retained earlier result if one exists, otherwise a
        // PROVIDER_UNAVAILABLE placeholder. TryAdd never replaces a result from this scan.
        foreach (string module in LocalModules) results.TryAdd(module, retainedResults?.GetValueOrDefault(module) ?? Result(module, SafeReason.PROVIDER_UNAVAILABLE));
        NormalizedArea[] areas = Areas(results, started).ToArray();
        // One finding per family survives: the one whose Severity sorts highest, with ties broken
        // by the lowest Code.
        NormalizedFinding[] confirmed = areas.SelectMany(a => a.Findings)
            .GroupBy(f => f.Family)
            .Select(g => g.OrderByDescending(f => f.Severity).ThenBy(f => f.Code).First()).ToArray();
        // Unknown evidence counts only in areas that have primary keys.
        int unknown = areas.Where(a => a.Primary).Sum(a => a.UnknownEvidence.Count);
        // Caller cancellation has already thrown by this point, so a cancelled hard token here
        // means the deadline expired; that or any unknown primary key marks the scan PARTIAL.
        NormalizedSecuritySnapshot snapshot = new(started, DateTimeOffset.UtcNow, hard.IsCancellationRequested || unknown > 0 ? "PARTIAL" : "COMPLETED", areas, confirmed, unknown,
            ["ENDPOINT"], SecurityEngineContract.Current.Areas.SelectMany(a => a.Secondary ?? []).ToArray());
        return new(snapshot, results);
    }
    /// <summary>
    /// The same run instance comes back when there is no BACKUP result or the inventory changes
    /// nothing. Otherwise the results are copied, areas and findings are rebuilt, and the status
    /// depends only on unknown evidence, not on the original deadline.
    /// </summary>
    public static EngineScanResult ApplyBackupInventory(EngineScanResult run, JsonObject inventory)
    {
        if (!run.CollectorResults.TryGetValue("BACKUP", out CollectorResult? before)) return run;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        CollectorResult backup = IntegrationBackupEvidence.Apply(before, inventory, now);
        if (ReferenceEquals(backup, before)) return run;
        Dictionary<string, CollectorResult> results = run.CollectorResults.ToDictionary(p => p.Key, p => p.Value);
        results["BACKUP"] = backup;
        NormalizedArea[] areas = Areas(results, run.Snapshot.StartedAt).ToArray();
        NormalizedFinding[] confirmed = areas.SelectMany(a => a.Findings).GroupBy(f => f.Family)
            .Select(g => g.OrderByDescending(f => f.Severity).ThenBy(f => f.Code).First()).ToArray();
        int unknown = areas.Where(a => a.Primary).Sum(a => a.UnknownEvidence.Count);
        return new(run.Snapshot with { CompletedAt = now, CompletionStatus = unknown > 0 ? "PARTIAL" : "COMPLETED",
            Areas = areas, ConfirmedFindings = confirmed, UnknownCount = unknown }, results);
    }
    /// <summary>
    /// The continuation runs only when the task faults, and reading Exception marks that exception
    /// as observed.
    /// </summary>
    private static void Fault(Task task) => task.ContinueWith(x => x.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    /// <summary>
    /// The merge works key by key. If the first pass has a=known, b=unknown and the second has
    /// a=unknown, b=known, the merged result keeps the first pass's a and the second pass's b. Keys
    /// found only in the second pass are added. Durations are summed, and the elevation flag and
    /// partial reason come from the second pass.
    /// </summary>
    private static CollectorResult Merge(CollectorResult first, CollectorResult second)
    {
        Dictionary<string, ObservationCandidate> all = first.Observations.ToDictionary(o => o.Key);
        // An unknown from the second pass never replaces an observation already present from the first pass.
        foreach (ObservationCandidate candidate in second.Observations)
            if (candidate.Value is not null || !all.ContainsKey(candidate.Key)) all[candidate.Key] = candidate;
        return WindowsCollector.Result(first.Module, all.Values.ToArray(), first.DurationSeconds + second.DurationSeconds, second.WasElevated, second.PartialReason);
    }
    /// <summary>
    /// The placeholder marks every catalog key of the module as unknown with the given reason, with
    /// zero duration and no elevation.
    /// </summary>
    private static CollectorResult Result(string module, SafeReason reason)
    {
        return WindowsCollector.Result(module,
            CollectorCatalog.Entries.Where(e => e.Module == module).Select(e => ObservationCandidate.Unknown(e.Key, reason)).ToArray(), 0, false, reason);
    }
    private static IEnumerable<NormalizedArea> Areas(IReadOnlyDictionary<string, CollectorResult> results, DateTimeOffset fallback)
    {
        // ToDictionary throws if two results report the same observation key, so keys must be
        // unique across modules.
        var all = results.Values.SelectMany(r => r.Observations).ToDictionary(o => o.Key);
        // A key that no collector reported counts as unknown with PROVIDER_UNAVAILABLE.
        ObservationCandidate Lookup(string k) => all.GetValueOrDefault(k) ?? ObservationCandidate.Unknown(k, SafeReason.PROVIDER_UNAVAILABLE);
        foreach (var a in SecurityEngineContract.Current.Areas)
        {
            var primary = a.Primary.Select(Lookup).ToArray(); var secondary = (a.Secondary ?? []).Select(Lookup).ToArray();
            // NOT_APPLICABLE keys are left out of the denominator. With 3 scored keys and 2 known,
            // coverage is 2/3, rounded to 0.667.
            int scored = primary.Count(o => o.Reason != SafeReason.NOT_APPLICABLE);
            int known = primary.Count(o => o.Value is not null);
            var unknown = primary.Where(o => o.Value is null && o.Reason != SafeReason.NOT_APPLICABLE).Select(o => o.Key).ToArray();
            var findings = Findings(a.Id, primary).ToArray();
            // Precedence runs Alert for any CRITICAL or HIGH finding, then Warn for any other
            // finding, then NotAvailable when nothing is scored, then Unknown, then Ok.
            AreaStatus status = findings.Any(f => f.Severity is FindingSeverity.CRITICAL or FindingSeverity.HIGH) ? AreaStatus.Alert : findings.Length > 0 ? AreaStatus.Warn : scored == 0 ? AreaStatus.NotAvailable : unknown.Length > 0 ? AreaStatus.Unknown : AreaStatus.Ok;
            // Values are deep-cloned so the snapshot's inventory shares no JSON nodes with the
            // collector results.
            var inventory = primary.Concat(secondary).Where(o => o.Value is not null).Select(o => new SafeInventoryFact(o.Key, o.Value!.DeepClone(), o.CollectedAt)).ToArray();
            // The timestamp is the latest CollectedAt among the area's observations. Duration is
            // the longest of the results that supplied any of the area's keys, or 0 if none did.
            yield return new(a.Id, status, primary.Concat(secondary).Select(o => o.CollectedAt).DefaultIfEmpty(fallback).Max(), scored == 0 ? 0 : Math.Round(known / (double)scored, 3),
                primary.Select(o => o.Key).ToArray(), unknown, findings, inventory, a.Primary.Length > 0, results.Values.Where(r => r.Observations.Any(o => primary.Concat(secondary).Any(x => x.Key == o.Key))).Select(r => r.DurationSeconds).DefaultIfEmpty().Max());
        }
    }
    internal static NormalizedFinding Finding(string code, string? detail = null) => Msp.FromContract(code, "", detail);
    private static IEnumerable<NormalizedFinding> Findings(string area, IReadOnlyList<ObservationCandidate> observations)
    {
        // Each helper returns null when the key is missing or has another JSON type, and
        // comparisons with null are false. Unknown evidence therefore never raises a finding; only
        // an explicit false, true or number does.
        JsonNode? Value(string k) => observations.FirstOrDefault(x => x.Key == k)?.Value;
        bool? Flag(string k) => Value(k) is JsonValue j && j.TryGetValue<bool>(out var b) ? b : null;
        string? Text(string k) => Value(k) is JsonValue j && j.TryGetValue<string>(out var s) ? s : null;
        double? Number(string k) => Value(k) is JsonValue j && j.TryGetValue<double>(out var d) ? d : null;
        JsonArray? Items(string k) => Value(k) as JsonArray;
        bool AnyOff(params string[] ks) => ks.Any(k => Flag(k) == false);
        if (area == "ENDPOINT_PROTECTION")
        {
            // Only a present but empty product list triggers this; a missing list does not.
            if (Items("antivirus.products")?.Count == 0) yield return Finding("WP3-AV-PRODUCT");
            if (Flag("antivirus.enabled") == false) yield return Finding("WP3-AV-DISABLED");
            if (Flag("antivirus.realtime") == false) yield return Finding("WP3-AV-REALTIME");
            // The comparison is strict, so exactly 72 hours is not flagged, while 72.5 is.
            if (Number("antivirus.definitions_age_hours") > 72) yield return Finding("WP3-AV-DEFINITIONS");
        }
        if (area == "WINDOWS")
        {
            if (Flag("endpoint.os.supported") == false) yield return Finding("WP3-OS-UNSUPPORTED");
            if (Flag("windows_update.pending_reboot") == true) yield return Finding("WP3-WINDOWS-REBOOT");
        }
        // The rule fires when the service state is known and not RUNNING, or when any profile is
        // explicitly off. It yields at most one finding for the area.
        if (area == "FIREWALL" && ((Text("firewall.service.state") is string state && state != "RUNNING") || AnyOff("firewall.domain.enabled", "firewall.private.enabled", "firewall.public.enabled"))) yield return Finding("WP3-FIREWALL");
        if (area == "ACCESS_AND_REMOTE")
        {
            if (Flag("access.smb1.enabled") == true) yield return Finding("WP3-SMB1");
            if (Flag("access.guest.enabled") == true) yield return Finding("WP3-GUEST");
            if (Flag("access.smb.insecure_guest") == true) yield return Finding("WP3-INSECURE-GUEST");
        }
        if (area == "BACKUP")
        {
            // Only the exact text FAILED counts; other or missing states yield nothing.
            if (Text("backup.last_job_state") == "FAILED") yield return Finding("WP3-BACKUP-FAILED");
            if (Number("backup.last_success_age_hours") > 72) yield return Finding("WP3-BACKUP-STALE");
        }
        if (area == "SOFTWARE")
        {
            if (Flag("office.supported") == false) yield return Finding("WP3-OFFICE-UNSUPPORTED");
            // The rule fires when any entry of the browser list has status UNSUPPORTED; an absent
            // list yields nothing.
            if (Items("software.browser_support")?.Any(x => x?["status"]?.GetValue<string>() == "UNSUPPORTED") == true) yield return Finding("WP3-BROWSER-UNSUPPORTED");
        }
        if (area == "DATABASES" && Items("databases.unsupported_engines")?.Any(x => x?["status"]?.GetValue<string>() == "UNSUPPORTED") == true) yield return Finding("WP3-DATABASE-UNSUPPORTED");
        if (area == "NETWORK_LOCAL" && Flag("wifi.open_or_wep") == true) yield return Finding("WP3-WIFI-WEAK");
    }
}

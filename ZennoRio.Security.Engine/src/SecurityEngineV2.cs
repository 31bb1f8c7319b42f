/*
 * Runs a local security scan over a fixed set of collector modules and turns the raw observations
 * into a normalized snapshot. ScanLocalDetailedAsync validates the module selection and then runs
 * each module through the collector runner in parallel, under a concurrency limit, a per-provider
 * timeout and an overall deadline. Each failure or timeout is replaced by a placeholder result
 * whose expected keys are all unknown. Every module missing from this run is then filled from the
 * retained results or a placeholder, so that Areas can group modules into named areas. For each
 * area, Area computes coverage, unknown keys, findings, status and inventory facts, and Findings
 * applies the per-area rules.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Security.Engine;

/// <summary>
/// Deterministička scan orkestracija agent lokalnog sigurnosnog inventara.
/// </summary>
public sealed class SecurityEngineV2(ICollectorRunner runner, EngineOptions? options = null) : ILocalSecurityEngine
{
    private readonly ICollectorRunner collectorRunner = runner;
    /// <summary>
    /// A null options argument falls back to a default EngineOptions instance.
    /// </summary>
    private readonly EngineOptions settings = options ?? new EngineOptions();

    /// <summary>
    /// This is the complete set of accepted module names and also the default selection when none
    /// is requested. The fill-in loop walks it so that every area lookup finds a result.
    /// </summary>
    public static readonly string[] LocalModules =
    [
        "ENDPOINT",
        "WINDOWS_UPDATE",
        "ANTIVIRUS",
        "FIREWALL",
        "ACCESS",
        "OFFICE",
        "SOFTWARE",
        "DATABASES",
        "BACKUP",
        "WIFI",
        "ENCRYPTION"
    ];

    public async Task<NormalizedSecuritySnapshot> ScanLocalAsync(
        CancellationToken cancellationToken = default) =>
        (await ScanLocalDetailedAsync(cancellationToken: cancellationToken)).Snapshot;

    /// <summary>
    /// Only the requested modules are collected; every other module is taken from retainedResults
    /// when present, otherwise a PROVIDER_UNAVAILABLE placeholder. Caller cancellation surfaces as
    /// OperationCanceledException, while deadline or provider timeouts only downgrade module
    /// results to TIMEOUT.
    /// </summary>
    public async Task<EngineScanResult> ScanLocalDetailedAsync(
        IEnumerable<string>? requestedModules = null,
        IReadOnlyDictionary<string, CollectorResult>? retainedResults = null,
        CancellationToken cancellationToken = default)
    {
        settings.Validate();
        var started = DateTimeOffset.UtcNow;
        // Distinct keeps a module named twice from being collected twice.
        var selected = (requestedModules ?? LocalModules).Distinct().ToArray();

        // An empty request, such as an empty array, is rejected, as is any name not in
        // LocalModules; the match is exact and case-sensitive.
        if (selected.Length == 0 || selected.Any(m => !LocalModules.Contains(m)))
        {
            throw new ArgumentException("Invalid local engine module selection.");
        }

        // This token is linked to the caller's token so that either the overall deadline or the
        // caller can stop all work; the outer finally disposes it.
        var hard = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            hard.CancelAfter(settings.EffectiveDeadline);
            // The semaphore caps how many collectors run at once; the remaining module tasks wait
            // here for a free slot.
            using var slots = new SemaphoreSlim(settings.MaximumConcurrency);
            var results = new ConcurrentDictionary<string, CollectorResult>();

            Task[] work = [.. selected.Select(async module =>
            {
                try
                {
                    // The catch filter separates the two cancellation sources: if the deadline
                    // fires before a slot frees up, the module is recorded as TIMEOUT. If the
                    // caller cancels, the exception propagates and Task.WhenAll rethrows it. No
                    // slot was taken in either case, so returning before the try/finally below
                    // keeps the release count balanced.
                    await slots.WaitAsync(hard.Token);
                }
                catch (OperationCanceledException)
                    when (!cancellationToken.IsCancellationRequested)
                {
                    results[module] = Result(module, SafeReason.TIMEOUT);
                    return;
                }

                try
                {
                    // Each provider gets its own token that ends after the provider timeout or
                    // with the overall deadline, whichever comes first.
                    using var providerCts = CancellationTokenSource.CreateLinkedTokenSource(hard.Token);
                    providerCts.CancelAfter(settings.EffectiveProviderTimeout);

                    Task<CollectorResult> provider;

                    try
                    {
                        // A runner that throws synchronously, instead of returning a faulted task,
                        // is caught here and recorded as COLLECTION_ERROR.
                        provider = collectorRunner.RunAsync(module, false, null, providerCts.Token);
                    }
                    catch
                    {
                        results[module] = Result(module, SafeReason.COLLECTION_ERROR);
                        return;
                    }

                    // Racing against a delay bounds the wait even when the provider ignores its
                    // token. The delay is tied to the overall token, so a fired deadline ends the
                    // delay at once and also leads to TIMEOUT.
                    if (await Task.WhenAny(
                            provider,
                            Task.Delay(settings.EffectiveProviderTimeout, hard.Token))
                        != provider)
                    {
                        // Cancelling tells the abandoned provider to stop, and Observe keeps any
                        // later fault from going unobserved.
                        providerCts.Cancel();

                        Observe(provider);

                        results[module] = Result(module, SafeReason.TIMEOUT);
                        return;
                    }

                    try
                    {
                        // An OperationCanceledException caused by the provider timeout or the
                        // deadline becomes TIMEOUT. The filter skips it when the caller cancelled,
                        // so the general catch records COLLECTION_ERROR and the later
                        // ThrowIfCancellationRequested throws instead.
                        results[module] = await provider;
                    }
                    catch (OperationCanceledException)
                        when (!cancellationToken.IsCancellationRequested)
                    {
                        results[module] = Result(module, SafeReason.TIMEOUT);
                    }
                    catch
                    {
                        results[module] = Result(module, SafeReason.COLLECTION_ERROR);
                    }
                }
                finally
                {
                    // The slot is released on every path after a successful WaitAsync, including
                    // returns and caught failures.
                    slots.Release();
                }
            })];

            await Task.WhenAll(work);
            // This rethrows caller cancellation that was absorbed into module results, so a
            // cancelled call never returns a snapshot.
            cancellationToken.ThrowIfCancellationRequested();

            // TryAdd never overwrites a module collected in this run; it only fills modules that
            // were not selected, so Area can index results for all of them.
            foreach (var module in LocalModules)
            {
                results.TryAdd(module,
                    retainedResults?.GetValueOrDefault(module) ?? Result(module, SafeReason.PROVIDER_UNAVAILABLE));
            }

            var areas = Areas(results, started).ToArray();

            // Findings are deduplicated across areas by code, and the first occurrence is kept.
            // For example, FIREWALL can emit WP2-FW-001 up to four times, but the snapshot-level
            // list holds it once, while that area's own Findings still holds every copy.
            NormalizedFinding[] findings =
                [.. areas
                    .SelectMany(a => a.Findings)
                    .GroupBy(f => f.Code)
                    .Select(g => g.First())];

            // Each area's unknown keys are counted separately, so a key from a module used by two
            // areas is counted once per area.
            int unknown = areas.Sum(a => a.UnknownEvidence.Count);

            return new EngineScanResult(new NormalizedSecuritySnapshot(
                started,
                DateTimeOffset.UtcNow,
                hard.IsCancellationRequested || unknown > 0 ? "PARTIAL" : "COMPLETED",
                areas,
                findings,
                unknown,
                ["ENDPOINT"],
                [
                    "encryption.bitlocker.enabled",
                    "encryption.system_drive"
                ]),
                results);
        }
        finally { hard.Dispose(); }
    }

    /// <summary>
    /// The continuation runs only when the task faults, and it reads Exception so the fault counts
    /// as observed.
    /// </summary>
    private static void Observe(Task task) => task.ContinueWith(
        static t => _ = t.Exception,
        CancellationToken.None,
        TaskContinuationOptions.NotOnRanToCompletion
        | TaskContinuationOptions.NotOnCanceled
        | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

    private static CollectorResult Result(string module, SafeReason reason) => WindowsCollector.Result(
        module,
        [.. CollectorCatalog.Entries
            .Where(e => e.Module == module)
            .Select(e => ObservationCandidate.Unknown(e.Key, reason))],
        0,
        false,
        reason);

    /// <summary>
    /// Only observations whose key is in this set and that carry a value are copied into an area's
    /// inventory facts.
    /// </summary>
    private static readonly HashSet<string> InventoryKeys =
    [
        "endpoint.os.snapshot",
        "antivirus.products",
        "antivirus.enabled",
        "antivirus.realtime",
        "antivirus.definitions_age_hours",
        "firewall.service.state",
        "firewall.domain.enabled",
        "firewall.private.enabled",
        "firewall.public.enabled",
        "office.inventory",
        "software.inventory",
        "software.remote_tools",
        "software.vpn_clients",
        "backup.products",
        "backup.job_detected",
        "backup.last_job_state",
        "backup.last_success",
        "backup.last_success_age_hours",
        "databases.engines",
        "databases.unsupported_engines",
        "databases.exposure",
        "endpoint.boot.secure_boot",
        "endpoint.tpm.present",
        "endpoint.tpm.ready",
        "encryption.bitlocker.enabled",
        "wifi.connection"
    ];

    private static IEnumerable<NormalizedArea> Areas(
        IReadOnlyDictionary<string, CollectorResult> results,
        DateTimeOffset fallback)
    {
        yield return Area(
            "ENDPOINT_PROTECTION",
            ["ANTIVIRUS"],
            results,
            fallback);

        // WINDOWS takes ENDPOINT keys minus the device-level ones in this list. The activation and
        // service-failure keys excluded here are also absent from DEVICE_CONTEXT's include list,
        // so they appear in neither area.
        yield return Area(
            "WINDOWS",
            ["ENDPOINT", "WINDOWS_UPDATE"],
            results,
            fallback,
            exclude:
            [
                "endpoint.boot.mode",
                "endpoint.boot.secure_boot",
                "endpoint.tpm.present",
                "endpoint.tpm.version",
                "endpoint.tpm.ready",
                "endpoint.vbs.enabled",
                "endpoint.memory_integrity.enabled",
                "endpoint.activation.state",
                "endpoint.activation.channel",
                "endpoint.activation.grace_days",
                "endpoint.disk.capacity",
                "endpoint.disk.health",
                "endpoint.recent.service_failures"
            ]);

        yield return Area(
            "FIREWALL",
            ["FIREWALL"],
            results,
            fallback);

        yield return Area(
            "ACCESS_AND_REMOTE",
            ["ACCESS"],
            results,
            fallback);

        yield return Area(
            "BACKUP",
            ["BACKUP"],
            results,
            fallback);

        yield return Area(
            "SOFTWARE",
            ["OFFICE", "SOFTWARE"],
            results,
            fallback);

        yield return Area(
            "DATABASES",
            ["DATABASES"],
            results,
            fallback);

        // This list is passed positionally as include, so DEVICE_CONTEXT keeps only these keys
        // from ENDPOINT and ENCRYPTION.
        yield return Area(
            "DEVICE_CONTEXT",
            ["ENDPOINT", "ENCRYPTION"],
            results,
            fallback,
            [
                "endpoint.boot.mode",
                "endpoint.boot.secure_boot",
                "endpoint.tpm.present",
                "endpoint.tpm.version",
                "endpoint.tpm.ready",
                "endpoint.vbs.enabled",
                "endpoint.memory_integrity.enabled",
                "endpoint.disk.capacity",
                "endpoint.disk.health",
                "encryption.system_drive",
                "encryption.bitlocker.enabled",
                "encryption.encryption.state",
                "encryption.protection.enabled"
            ]);

        yield return Area(
            "NETWORK_LOCAL",
            ["WIFI"],
            results,
            fallback);
    }

    private static NormalizedArea Area(
        string area,
        string[] modules,
        IReadOnlyDictionary<string, CollectorResult> results,
        DateTimeOffset fallback,
        string[]? include = null,
        string[]? exclude = null)
    {
        // The indexer requires every listed module to be present in results, and the fill-in loop
        // in ScanLocalDetailedAsync guarantees this.
        var all = modules.SelectMany(m => results[m].Observations)
            .Where(o => (include is null || include.Contains(o.Key))
                && (exclude is null || !exclude.Contains(o.Key)))
            .ToArray();

        NormalizedFinding[] findings = [.. Findings(all, area)];
        int matches = all.Count(o => o.Value is not null);

        string[] unknown = [.. all
            .Where(o => o.Value is null
                && o.Reason != SafeReason.NOT_APPLICABLE)
            .Select(o => o.Key)];

        int applicable = all.Count(o => o.Reason != SafeReason.NOT_APPLICABLE);
        // NOT_APPLICABLE observations are removed from the denominator. For example, 3 valued
        // keys, 1 TIMEOUT key and 1 NOT_APPLICABLE key give 3/4 = 0.75 coverage, one unknown key
        // and, with no findings, status Unknown.
        double coverage = applicable == 0 ? 0 : (double)matches / applicable;

        // The checks run in priority order: a HIGH or CRITICAL finding gives Alert, any other
        // finding gives Warn, then no applicable keys gives NotAvailable, then any unknown key
        // gives Unknown, and only then Ok.
        AreaStatus status = findings.Any(f => f.Severity is FindingSeverity.HIGH or FindingSeverity.CRITICAL)
            ? AreaStatus.Alert
            : findings.Length > 0
                ? AreaStatus.Warn
                : applicable == 0
                    ? AreaStatus.NotAvailable
                    : unknown.Length > 0
                        ? AreaStatus.Unknown
                        : AreaStatus.Ok;

        SafeInventoryFact[] inventory =
        [
            .. all
                .Where(o => o.Value is not null
                    && InventoryKeys.Contains(o.Key))
                .Select(o => new SafeInventoryFact(
                    o.Key,
                    o.Value!.DeepClone(),
                    o.CollectedAt))
        ];

        // The area duration is the slowest contributing module's duration, not the sum;
        // DefaultIfEmpty yields 0 for an empty module list.
        double duration = modules.Select(m => results[m].DurationSeconds).DefaultIfEmpty().Max();

        return new(
            area,
            status,
            all.Select(o => o.CollectedAt).DefaultIfEmpty(fallback).Max(),
            Math.Round(coverage, 3),
            [.. all.Select(o => o.Key)],
            unknown,
            findings,
            inventory,
            area != "DEVICE_CONTEXT",
            Math.Round(duration, 3));
    }

    private static IEnumerable<NormalizedFinding> Findings(
        IReadOnlyList<ObservationCandidate> o,
        string area)
    {
        // Each reader takes the first observation with the key and returns null when the key is
        // missing, the value is null or the JSON type does not match. The rules compare with ==
        // true, == false or is > 72, so a null never triggers a finding.
        static bool? ReadBool(string key, in Inputs inputs) =>
            inputs.o.FirstOrDefault(candidate => candidate.Key == key)?.Value is JsonValue v
            && v.TryGetValue<bool>(out var value) ? value : null;

        static string? ReadString(string key, in Inputs inputs) =>
            inputs.o.FirstOrDefault(candidate => candidate.Key == key)?.Value is JsonValue v
            && v.TryGetValue<string>(out var value) ? value : null;

        static double? ReadDouble(string key, in Inputs inputs) =>
            inputs.o.FirstOrDefault(candidate => candidate.Key == key)?.Value is JsonValue v
            && v.TryGetValue<double>(out var value) ? value : null;

        static JsonArray? ReadArray(string key, in Inputs inputs) =>
            inputs.o.FirstOrDefault(candidate => candidate.Key == key)?.Value as JsonArray;

        if (area == "ENDPOINT_PROTECTION")
        {
            if (ReadBool("antivirus.enabled", new Inputs(o)) == false)
            {
                yield return CreateFinding("WP2-AV-001");
            }

            if (ReadBool("antivirus.realtime", new Inputs(o)) == false)
            {
                yield return CreateFinding("WP2-AV-002");
            }

            // The threshold is strict: 72.0 hours yields no finding, while 72.5 does.
            if (ReadDouble("antivirus.definitions_age_hours", new Inputs(o)) is > 72)
            {
                yield return CreateFinding("WP-ENDPOINT-007");
            }
        }

        if (area == "WINDOWS")
        {
            if (ReadBool("endpoint.os.supported", new Inputs(o)) == false)
            {
                yield return CreateFinding("WP2-LIFECYCLE-OS");
            }

            if (ReadBool("windows_update.pending_reboot", new Inputs(o)) == true)
            {
                yield return CreateFinding("WPV2-WINDOWS-REBOOT");
            }
        }

        if (area == "FIREWALL")
        {
            var service = ReadString("firewall.service.state", new Inputs(o));

            // A missing service state is skipped; any present value other than RUNNING, such as
            // STOPPED, triggers the finding.
            if (service is not null && service != "RUNNING")
            {
                yield return CreateFinding("WP2-FW-001", "Windows Firewall servis nije aktivan.");
            }

            foreach (var key in new[]
            {
                "firewall.domain.enabled",
                "firewall.private.enabled",
                "firewall.public.enabled"
            })
            {
                // Each disabled profile yields its own copy of the same code, so two disabled
                // profiles produce two findings in this area.
                if (ReadBool(key, new Inputs(o)) == false)
                {
                    yield return CreateFinding("WP2-FW-001", "Najmanje jedan efektivni firewall profil je isključen.");
                }
            }
        }

        if (area == "ACCESS_AND_REMOTE")
        {
            if (ReadBool("access.smb1.enabled", new Inputs(o)) == true)
            {
                yield return CreateFinding("WP2-ACCESS-001");
            }

            if (ReadBool("access.guest.enabled", new Inputs(o)) == true)
            {
                yield return CreateFinding("WP2-ACCESS-002");
            }

            if (ReadBool("access.rdp.enabled", new Inputs(o)) == true)
            {
                yield return CreateFinding("WP-ACCESS-001");
            }
        }

        if (area == "BACKUP")
        {
            if (ReadString("backup.last_job_state", new Inputs(o)) == "FAILED")
            {
                yield return CreateFinding("WP2-BACKUP-001");
            }

            if (ReadDouble("backup.last_success_age_hours", new Inputs(o)) is > 72)
            {
                yield return CreateFinding("WP-BACKUP-002");
            }
        }

        if (area == "SOFTWARE")
        {
            if (ReadBool("office.supported", new Inputs(o)) == false)
            {
                yield return CreateFinding("WP2-LIFECYCLE-OFFICE");
            }
        }

        if (area == "DATABASES")
        {
            // The finding fires only for a JSON array with at least one element; a missing key, or
            // a value that is not an array, gives null, and null > 0 is false.
            if (ReadArray("databases.unsupported_engines", new Inputs(o))?.Count > 0)
            {
                yield return CreateFinding("WP2-LIFECYCLE-DB");
            }
        }

        if (area == "NETWORK_LOCAL" && ReadBool("wifi.open_or_wep", new Inputs(o)) == true)
        {
            yield return CreateFinding("WP2-WIFI-001");
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Inputs
    {
        public IReadOnlyList<ObservationCandidate> o;

        public Inputs(IReadOnlyList<ObservationCandidate> o) => this.o = o;
    }

    /// <summary>
    /// The detail argument stays null unless a rule passes its own text, as the firewall rules do.
    /// </summary>
    internal static NormalizedFinding CreateFinding(string code, string? detail = null) =>
        Msp.FromLegacyCode(code,
            "",
            detail);
}

/*
 * Runs provider probes against a time budget, turns each reading into a schema-checked JSON
 * observation, and builds one assessment document no larger than 262144 bytes. The embedded
 * catalog in Entries decides which keys exist and which schema each value must pass. Collect first
 * fills every key as in progress, then replaces keys as probes answer, may add network
 * configuration, trims the largest observations until the document fits, and stores a Diagnostics
 * summary in LastDiagnostics. Probe tasks are kept across calls, so a read still running from an
 * earlier Collect is skipped rather than started again.
 */
namespace ZennoRio.Security.Agent;

using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.Security.Engine;
using ZennoRio.SecurityCheck.Collectors;

public sealed class AssessmentCollector(IWindowsProvider provider, Func<bool>? priority = null, TimeSpan? deadline = null, TimeSpan? probeTimeout = null)
{
    /// <summary>
    /// Timed-out reads stay here, because WaitAsync stops waiting without stopping the read, and
    /// they still count toward the limit of two in-flight reads.
    /// </summary>
    private readonly Dictionary<ProbeCode, Task<IReadOnlyList<ObservationCandidate>>> running = [];
    private Task<ObservationCandidate>? network;
    public CollectionDiagnostics? LastDiagnostics { get; private set; }
    public static readonly CatalogEntry[] Entries = JsonSerializer.Deserialize<CatalogEntry[]>(
        typeof(AssessmentCollector).Assembly.GetManifestResourceStream("ZennoRio.Security.Agent.assessment-catalog.json")!,
        AgentTransport.Json)!;
    /// <summary>
    /// One compiled schema per catalog key, looked up by fact key in Project.
    /// </summary>
    private static readonly Dictionary<string, Json.Schema.JsonSchema> schemas = Entries.ToDictionary(e => e.Key, e => Json.Schema.JsonSchema.FromText(e.Schema.ToJsonString()));
    public static CollectionDiagnostics Diagnostics(JsonArray observations, DateTimeOffset at, JsonObject? windowsInventory = null)
    {
        // A counted entry with no matching observation maps to null, so it adds to neither
        // applicable nor not-applicable and ends up in the unknown total.
        var counted = Entries.Where(e => e.Counted).Select(e => observations.SingleOrDefault(o => o?["key"]?.GetValue<string>() == e.Key)).ToArray();
        var applicable = counted.Count(o => o?["assessmentStatus"]?.GetValue<string>() == "OBSERVED" && Confirmed(o["value"]));
        var notApplicable = counted.Count(o => o?["assessmentStatus"]?.GetValue<string>() == "NOT_APPLICABLE");
        // Each local-module entry that is neither not-applicable nor observed and confirmed gives
        // "Module:Reason"; a missing, unparseable or OK reason becomes PROVIDER_UNAVAILABLE, so
        // module M with safeReason TIMEOUT gives "M:TIMEOUT".
        var primary = Entries.Where(e => SecurityEngineV2.LocalModules.Contains(e.Module)).Select(e =>
        {
            var o = observations.SingleOrDefault(o => o?["key"]?.GetValue<string>() == e.Key);
            var reason = o?["safeReason"]?.GetValue<string>();
            return o?["assessmentStatus"]?.GetValue<string>() == "NOT_APPLICABLE" || (o?["assessmentStatus"]?.GetValue<string>() == "OBSERVED" && Confirmed(o["value"]))
                ? null
                : $"{e.Module}:{(Enum.TryParse<SafeReason>(reason, out var code) && code != SafeReason.OK ? code.ToString() : "PROVIDER_UNAVAILABLE")}";
        }).OfType<string>();
        var windowsFacts = windowsInventory?["facts"]?.AsArray();
        var applicableWindows = windowsFacts?.Count(f => f?["status"]?.GetValue<string>() == "OBSERVED") ?? 0;
        var notApplicableWindows = windowsFacts?.Count(f => f?["status"]?.GetValue<string>() == "UNSUPPORTED") ?? 0;
        var windows = windowsInventory?["sections"]?.AsArray().Where(s => s?["status"]?.GetValue<string>() is "FAILED" or "PARTIAL").Select(s => $"WINDOWS_{s!["name"]!.GetValue<string>()}:{s["status"]!.GetValue<string>()}") ?? [];
        var hardware = windowsInventory?["extensions"]?["advancedHardware"]?["sections"]?.AsArray().Where(s => s?["status"]?.GetValue<string>() == "FAILED").Select(s => $"HARDWARE_{s!["name"]!.GetValue<string>()}:FAILED").ToArray() ?? [];
        var operations = new[] { "performance", "reliability", "networkQuality" }.Where(name => windowsInventory?["extensions"]?["operationalEvidence"]?[name]?["status"]?.GetValue<string>() is "FAILED" or "PARTIAL").Select(name => $"OPERATIONS_{name.ToUpperInvariant()}:{windowsInventory!["extensions"]!["operationalEvidence"]![name]!["status"]!.GetValue<string>()}").ToArray();
        // Network service availability results report their availability value instead of their
        // status, and Distinct drops repeated labels.
        var integrations = windowsInventory?["extensions"]?["localIntegrations"]?["results"]?.AsArray().OfType<JsonObject>().Where(r => r["status"]?.GetValue<string>() is "FAILED" or "PARTIAL" || (r["data"]?["kind"]?.GetValue<string>() == "NETWORK_SERVICE_AVAILABILITY" && r["data"]?["availability"]?.GetValue<string>() != "AVAILABLE")).Select(r => $"INTEGRATION_{r["provider"]!.GetValue<string>()}:{(r["data"]?["kind"]?.GetValue<string>() == "NETWORK_SERVICE_AVAILABILITY" ? r["data"]!["availability"]!.GetValue<string>() : r["status"]!.GetValue<string>())}").Distinct().ToArray() ?? [];
        // Each of the three modules is FAILED when the catalog has no entry for it or none of its
        // entries is observed with a confirmed value.
        var windowsModules = new List<string>(new[] { "ENDPOINT", "ANTIVIRUS", "FIREWALL" }.Where(module => !Entries.Any(e => e.Module == module) || !Entries.Any(e => e.Module == module && observations.Any(o => o?["key"]?.GetValue<string>() == e.Key && o["assessmentStatus"]?.GetValue<string>() == "OBSERVED" && Confirmed(o["value"])))).Select(module => $"{module}:FAILED"));
        // Only runs when an inventory is passed; Collect passes none, so these labels never come
        // from Collect.
        if (windowsInventory != null)
            foreach (var key in new[] { "identity.hostname", "os.edition", "os.buildNumber", "hardware.cpuModel", "hardware.totalRamBytes" })
                if (windowsFacts?.Any(f => f?["key"]?.GetValue<string>() == key && f["status"]?.GetValue<string>() == "OBSERVED" && f["value"] != null) != true)
                    windowsModules.Add($"{key}:UNKNOWN");
        // Unknown = counted minus applicable minus not-applicable, plus inventory facts neither
        // observed nor unsupported, plus each hardware, operations and integration failure; 10
        // counted, 6 applicable and 1 not-applicable, with 4 facts of which 3 are observed, and 1
        // hardware failure gives 3 + 1 + 1 = 5.
        return new(at, applicable + applicableWindows, counted.Length - applicable - notApplicable + (windowsFacts?.Count ?? 0) - applicableWindows - notApplicableWindows + hardware.Length + operations.Length + integrations.Length, notApplicable + notApplicableWindows, [.. primary.Concat(windows).Concat(hardware).Concat(operations).Concat(integrations).Distinct().Order()], [.. windowsModules]);
    }
    public static JsonObject Project(ObservationCandidate fact)
    {
        // Single is outside the try, so a key missing from the catalog throws to the caller
        // instead of becoming UNKNOWN.
        var entry = Entries.Single(e => e.Key == fact.Key);
        JsonNode? value = null;
        try
        {
            CollectorCatalog.Validate(fact, entry.Module);
            value = fact.Value?.DeepClone();
            if (HealthCollector.Keys.Contains(fact.Key))
                value = HealthCollector.Project(fact)["value"]?.DeepClone();
            // Software inventory keeps these names at every depth; every other value has them
            // removed.
            if (fact.Key != "software.inventory")
                Remove(value);
            // A value that fails its schema or exceeds 196608 bytes for software inventory, or
            // 16384 bytes otherwise, is dropped.
            if (value != null && (!schemas[fact.Key].Evaluate(value, new Json.Schema.EvaluationOptions { RequireFormatValidation = true }).IsValid || System.Text.Encoding.UTF8.GetByteCount(value.ToJsonString()) > (fact.Key == "software.inventory" ? 196608 : 16384)))
                value = null;
        }
        catch { value = null; }
        // Null with NOT_SUPPORTED becomes NOT_APPLICABLE, and any other null becomes UNKNOWN; an
        // OK reason on a null value turns into COLLECTION_ERROR, so OK only appears with a value.
        return new JsonObject
        {
            ["key"] = fact.Key,
            ["module"] = entry.Module,
            ["valueType"] = entry.ValueType,
            ["assessmentStatus"] = value == null ? fact.Reason == SafeReason.NOT_SUPPORTED ? "NOT_APPLICABLE" : "UNKNOWN" : "OBSERVED",
            ["safeReason"] = (value != null ? SafeReason.OK : fact.Reason == SafeReason.OK ? SafeReason.COLLECTION_ERROR : fact.Reason).ToString(),
            ["value"] = value
        };
    }
    /// <summary>
    /// False when any string anywhere in the tree is one of the three markers; null, numbers,
    /// booleans and empty containers pass, so {"a":["NOT_CONFIRMED"]} fails and {"a":1} passes.
    /// </summary>
    internal static bool Confirmed(JsonNode? node)
    {
        if (node is JsonObject o) return o.All(p => Confirmed(p.Value));
        if (node is JsonArray a) return a.All(Confirmed);
        return node is not JsonValue value || !value.TryGetValue<string>(out var text) || text is not ("UNKNOWN" or "NOT_CONFIRMED" or "DETECTED_STATE_UNKNOWN");
    }
    /// <summary>
    /// Changes the node in place; ToArray takes a snapshot so children can be walked while
    /// properties are removed.
    /// </summary>
    internal static void Remove(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            foreach (var key in new[] { "publisher", "address", "ssid", "hostname", "ip", "subnet", "gateway", "dnsServers", "mac", "discovery", "proxyConfigured" })
                o.Remove(key);
            foreach (var (_, child) in o.ToArray()) Remove(child);
        }
        else if (node is JsonArray a) foreach (var child in a) Remove(child);
    }
    public async Task<JsonObject> Collect(CancellationToken ct)
    {
        var startedAt = DateTimeOffset.UtcNow;
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(deadline ?? TimeSpan.FromSeconds(295));
        // Every catalog key starts as UNKNOWN with COLLECTION_IN_PROGRESS, so a skipped probe
        // leaves its keys in that state.
        var facts = Entries.ToDictionary(
            e => e.Key,
            e => Project(ObservationCandidate.Unknown(e.Key, SafeReason.COLLECTION_IN_PROGRESS)));
        foreach (var probe in ProbeCatalog.All.Where(p => p.Keys.Any(facts.ContainsKey)))
        {
            if (budget.IsCancellationRequested)
                break;
            // Waits in 100 ms steps while priority reports true; an expired budget stops the probe
            // loop, but the caller's own cancellation is not caught and propagates.
            try { while (priority?.Invoke() == true) await Task.Delay(100, budget.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
            // The network read counts too; at two in-flight reads, or with this probe's earlier
            // read still running, the probe is skipped for this run.
            var inFlight = this.running.Values.Count(t => !t.IsCompleted) + (network is { IsCompleted: false } ? 1 : 0);
            if (inFlight >= 2 || (this.running.TryGetValue(probe.Code, out var task) && !task.IsCompleted))
                continue;
            task = Task.Run(() => provider.Read(probe.Code));
            this.running[probe.Code] = task;
            // Observes faults of reads that are no longer awaited, so their exceptions are not
            // left unobserved.
            _ = task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            try
            {
                var values = await task.WaitAsync(probeTimeout ?? TimeSpan.FromSeconds(probe.Module == "WINDOWS_UPDATE" ? 30 : 10), budget.Token);
                foreach (var key in probe.Keys.Where(facts.ContainsKey))
                {
                    // Take(2) is enough to tell one candidate from several; none or duplicates
                    // leave the key in progress.
                    var candidates = values.Where(v => v.Key == key).Take(2).ToArray();
                    facts[key] = Project(candidates.Length == 1 ? candidates[0] : ObservationCandidate.Unknown(key, SafeReason.COLLECTION_IN_PROGRESS));
                }
            }
            catch (Exception ex)
            {
                // A timeout, an expired budget or the caller's cancellation all become TIMEOUT
                // here; the caller's cancellation is then raised again at the check below.
                foreach (var key in probe.Keys.Where(facts.ContainsKey)) facts[key] = Project(ObservationCandidate.Unknown(key, ex is OperationCanceledException ? SafeReason.TIMEOUT : WindowsCollector.Reason(ex)));
            }
        }
        if (provider is IManagedNetworkMetadata meta && !budget.IsCancellationRequested && priority?.Invoke() != true && network is not { IsCompleted: false } && running.Values.Count(t => !t.IsCompleted) < 2)
            try
            {
                network = Task.Run(meta.ReadNetwork);
                _ = network.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                // Capped at 5 seconds and also bound by the overall budget.
                facts["network.configuration"] = Project(await network.WaitAsync(TimeSpan.FromSeconds(5), budget.Token));
            }
            catch (Exception ex)
            {
                facts["network.configuration"] = Project(ObservationCandidate.Unknown("network.configuration", WindowsCollector.Reason(ex)));
            }
        // Cancellation by the caller discards all collected facts instead of returning a partial
        // document.
        ct.ThrowIfCancellationRequested();
        var array = new JsonArray([.. facts.Values.Select(v => (JsonNode)v)]);
        var document = new JsonObject
        {
            ["assessmentId"] = Guid.NewGuid().ToString(),
            ["agentVersion"] = AgentVersion.Current,
            ["collectorVersion"] = AgentVersion.Collector,
            ["startedAt"] = startedAt.ToString("O"),
            ["completedAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["status"] = "PARTIAL",
            ["observations"] = array
        };
        // Largest observations are cleared first, one at a time, until the serialized document is
        // at or below 262144 bytes.
        foreach (var item in array.OrderByDescending(o => System.Text.Encoding.UTF8.GetByteCount(o!.ToJsonString())))
        {
            if (System.Text.Encoding.UTF8.GetByteCount(document.ToJsonString()) <= 262144)
                break;
            item!["value"] = null;
            item["assessmentStatus"] = "UNKNOWN";
            item["safeReason"] = "COLLECTION_ERROR";
        }
        // The array holds the same objects as facts, so trimmed observations count as UNKNOWN here
        // and make the status PARTIAL.
        document["status"] = facts.Values.All(v => v["assessmentStatus"]!.GetValue<string>() is "OBSERVED" or "NOT_APPLICABLE") ? "COMPLETED" : "PARTIAL";
        LastDiagnostics = Diagnostics(array, DateTimeOffset.UtcNow);
        return document;
    }
}

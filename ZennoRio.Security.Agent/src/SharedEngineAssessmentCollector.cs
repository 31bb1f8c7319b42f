/*
 * Runs a local security scan through a shared engine, merges it with a Windows inventory and
 * builds one JSON assessment. Collect first waits while the priority callback returns true. It
 * then scans the fast modules on every call and adds the deep modules when no deep scan has run in
 * the last 23 hours. Each module's latest result is kept and handed back to the engine on the next
 * run. Observations are projected once to feed the inventory collector, then projected again after
 * backup inventory is applied. Collect refreshes LastPresentation and LastDiagnostics, and Restore
 * can rebuild both from saved state instead.
 */
using System.Text.Json.Nodes;
using ZennoRio.Security.Engine;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Integrations;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Security.Agent;

public sealed class SharedEngineAssessmentCollector
{
    public const string CollectorVersion = "3.0.0";
    public static readonly string[] FastModules =
    [
        "ENDPOINT", "WINDOWS_UPDATE", "ANTIVIRUS", "FIREWALL", "ACCESS", "BACKUP", "WIFI", "ENCRYPTION"
    ];
    public static readonly string[] DeepModules = ["OFFICE", "SOFTWARE", "DATABASES"];
    private readonly SecurityEngineV3 engine;
    /// <summary>
    /// Latest result per module name, passed to every scan; a fast-only run overwrites only fast
    /// entries, so deep results from the last deep run stay here.
    /// </summary>
    private readonly Dictionary<string, CollectorResult> retained = new();
    private Func<bool>? priority;
    private Func<string?>? agentId;
    private IWindowsInventorySource? inventorySource;
    private Func<IntegrationTool, CancellationToken, Task<IntegrationNetworkPermit>>? authorizeNetwork;
    /// <summary>
    /// Start time of the last run that included deep modules; null until then, so the first Collect
    /// is always deep.
    /// </summary>
    private DateTimeOffset? deepAt;
    public SharedEngineAssessmentCollector(
        IWindowsProvider? provider = null,
        Func<bool>? priority = null,
        Func<string?>? agentId = null,
        IWindowsInventorySource? inventorySource = null,
        Func<IntegrationTool, CancellationToken, Task<IntegrationNetworkPermit>>? authorizeNetwork = null)
    {
        this.priority = priority;
        this.agentId = agentId;
        this.inventorySource = inventorySource;
        this.authorizeNetwork = authorizeNetwork;
        // Without a provider, scans go through the isolated runner.
        ICollectorRunner runner = provider is null
            ? new IsolatedCollectorRunner()
            : new ProviderCollectorRunner(provider);
        engine = new SecurityEngineV3(runner);
    }
    public EndpointPresentation? LastPresentation { get; private set; }
    public CollectionDiagnostics? LastDiagnostics { get; private set; }
    public void Restore(AssessmentState state)
    {
        // A stored presentation wins; otherwise it is rebuilt from the pending windowsInventory
        // node.
        LastPresentation = state.Presentation
            ?? EndpointDisplayProjection.Inventory(state.Pending?["windowsInventory"] as JsonObject);
        LastDiagnostics = state.Diagnostics
            ?? (state.Pending?["observations"] as JsonArray is { } observations
                ? AssessmentCollector.Diagnostics(
                    observations,
                    InventoryRefresh.CapturedAt(state.Pending) ?? LastPresentation?.At ?? DateTimeOffset.MinValue,
                    state.Pending?["windowsInventory"] as JsonObject)
                : null);
        // Diagnostics may not be newer than the presentation: 10:05 against 10:00 becomes 10:00.
        if (LastDiagnostics is { } diagnostics && LastPresentation is { } observed && diagnostics.At > observed.At)
            LastDiagnostics = diagnostics with { At = observed.At };
    }
    public async Task<JsonObject> Collect(CancellationToken ct)
    {
        // Polls every 100 ms; cancelling ct ends the wait by throwing from Task.Delay.
        while (priority?.Invoke() == true)
            await Task.Delay(100, ct);
        var startedAt = DateTimeOffset.UtcNow;
        // Deep scan at 08:00 means a call at 06:59 next day (22h59m) stays fast-only, and one at
        // 07:00 runs deep.
        var runDeep = !deepAt.HasValue ||
                      (startedAt - deepAt.GetValueOrDefault()) >= TimeSpan.FromHours(23);
        var modules = runDeep ? FastModules.Concat(DeepModules).ToArray() : FastModules;
        var run = await engine.ScanLocalDetailedAsync(modules, retained, cancellationToken: ct);
        foreach (var module in modules)
            retained[module] = run.CollectorResults[module];
        // Set only after the scan returns, so a cancelled or failed scan leaves the next call
        // deep.
        if (runDeep)
            deepAt = startedAt;
        // The inventory collectors take these observations as input; they are rebuilt after
        // ApplyBackupInventory changes the run.
        var observations = Project(run);
        var inventoryNode = inventorySource is null
            ? await new IsolatedWindowsInventory().CollectAsync(agentId?.Invoke(), observations, ct,
                PrivilegedEndpointInventory.Read()?.BitLockerDrives, authorizeNetwork)
            : new WindowsInventoryCollector(inventorySource).Collect(agentId?.Invoke(), observations);
        run = SecurityEngineV3.ApplyBackupInventory(run, inventoryNode);
        observations = Project(run);
        var areas = new JsonArray([..run.Snapshot.Areas.Select(a => (JsonNode)new JsonObject
        {
            ["area"] = a.Area,
            ["status"] = a.Status.ToString(),
            ["evidenceTimestamp"] = a.EvidenceTimestamp.ToString("O"),
            ["confidence"] = a.Confidence,
            ["observed"] = a.ControlIds.Count - a.UnknownEvidence.Count,
            ["unknown"] = a.UnknownEvidence.Count,
            ["durationSeconds"] = a.DurationSeconds
        })]);
        var findings = new JsonArray([..run.Snapshot.ConfirmedFindings.Select(f => (JsonNode)new JsonObject
        {
            ["code"] = f.Code,
            ["family"] = f.Family,
            ["severity"] = f.Severity.ToString()
        })]);
        var assessment = new JsonObject
        {
            ["assessmentId"] = Guid.NewGuid().ToString(),
            ["agentVersion"] = AgentVersion.Current, ["collectorVersion"] = CollectorVersion,
            ["startedAt"] = run.Snapshot.StartedAt.ToString("O"), ["completedAt"] = run.Snapshot.CompletedAt.ToString("O"),
            ["status"] = run.Snapshot.CompletionStatus, ["observations"] = observations,
            ["engine"] = new JsonObject
            {
                ["version"] = 3, ["ruleCatalogVersion"] = "wp-engine-v3.0.0", ["areas"] = areas, ["findings"] = findings,
                ["unknownCount"] = run.Snapshot.UnknownCount
            }
        };
        assessment["windowsInventory"] = inventoryNode;
        // Overwrites the snapshot's completion time so it also covers inventory collection.
        assessment["completedAt"] = DateTimeOffset.UtcNow.ToString("O");
        LastPresentation = EndpointDisplayProjection.Inventory(inventoryNode);
        LastDiagnostics = AssessmentCollector.Diagnostics(observations, DateTimeOffset.UtcNow,
            assessment["windowsInventory"]!.AsObject());
        // Reported as COLLECTED only when no diagnostics entry is unknown.
        AgentDiagnosticEvents.Record("EndpointCollector", "INVENTORY", LastDiagnostics.Unknown == 0 ? "COLLECTED" : "PARTIAL",
            durationMs: (int)(DateTimeOffset.UtcNow - run.Snapshot.StartedAt).TotalMilliseconds);
        foreach (var area in assessment["windowsInventory"]!["sections"]!.AsArray())
            AgentDiagnosticEvents.Record("WindowsInventory", area!["name"]!.GetValue<string>(), area["status"]!.GetValue<string>());
        return assessment;
    }
    /// <summary>
    /// One observation per catalog entry of a V2 local module; a missing key becomes Unknown with
    /// PROVIDER_UNAVAILABLE, and duplicate keys make SingleOrDefault throw.
    /// </summary>
    private static JsonArray Project(EngineScanResult run) =>
        new JsonArray([..AssessmentCollector.Entries
            .Where(e => SecurityEngineV2.LocalModules.Contains(e.Module))
            .Select(entry => (JsonNode)AssessmentCollector.Project(
                run.CollectorResults[entry.Module].Observations.SingleOrDefault(o => o.Key == entry.Key)
                ?? ObservationCandidate.Unknown(entry.Key, SafeReason.PROVIDER_UNAVAILABLE)))]);
}

/*
 * Turns Windows health probes into one list of observations. Collect runs each catalog probe that
 * yields an allowlisted key on a worker task with a timeout, then passes each key's single
 * candidate through Project, which revalidates it, reshapes it and turns anything malformed into
 * UNKNOWN. Probe tasks are kept per code across calls, so a probe still running from an earlier
 * call is not started again. Optional light telemetry is then attached, and the latest
 * diagnostics, performance, meter and volume snapshots are stored for readers of the properties.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Inventory;
namespace ZennoRio.Security.Agent;
public sealed class HealthCollector(IWindowsProvider provider, TimeSpan? probeTimeout = null, Func<CancellationToken, Task<JsonObject>>? lightTelemetry = null, Func<JsonObject>? lightFailure = null) {
  /// <summary>
  /// Allowlist and output order of health keys. Keys[0] and Keys[4] are used by position below, so
  /// reordering changes which values get reshaped.
  /// </summary>
  public static readonly string[] Keys = ["endpoint.os.snapshot", "windows_update.service.state", "windows_update.pending_reboot", "windows_update.last_security_update", "antivirus.products", "antivirus.enabled", "antivirus.realtime", "antivirus.definitions_age_hours", "firewall.domain.enabled", "firewall.private.enabled", "firewall.public.enabled", "encryption.bitlocker.enabled", "encryption.encryption.state", "encryption.protection.enabled", "backup.products", "backup.job_detected", "backup.last_job_state", "backup.last_success_age_hours"];
  public HealthDiagnostics? LastDiagnostics { get; private set; }
  public PerformanceDiagnostics? LastPerformance { get; private set; }
  public EndpointMeters? LastMeters { get; private set; }
  public DisplayVolume[] LastVolumes { get; private set; } = [];
  /// <summary>
  /// Last task started for each probe code. A read that outlived its timeout blocks a rerun until
  /// it finishes.
  /// </summary>
  private readonly Dictionary<ProbeCode, Task<IReadOnlyList<ObservationCandidate>>> running = [];
  public static JsonObject Project(ObservationCandidate candidate) {
    // An unknown key throws here, outside the try, so it reaches the caller instead of becoming
    // UNKNOWN. Single also throws unless the catalog has exactly one row for the key.
    if (!Keys.Contains(candidate.Key)) throw new InvalidDataException("Health key allowlist");
    CatalogEntry row = CollectorCatalog.Entries.Single(e => e.Key == candidate.Key);
    JsonNode? value = null;
    // Any exception in this block, including a null-forgiving GetValue on a missing field, sets
    // the value to null, which gives the status UNKNOWN.
    try {
      CollectorCatalog.Validate(candidate, row.Module);
      value = candidate.Value?.DeepClone();
      // The OS snapshot is rebuilt from named fields only, so other fields are dropped. Version
      // and build must be 1 to 40 digits or dots, e.g. "10.0.22631" passes and "10.0 beta" fails.
      if (value is JsonObject snapshot && candidate.Key == Keys[0]) {
        string version = snapshot["version"]!.GetValue<string>();
        string build = snapshot["build"]!.GetValue<string>();
        if (!Regex.IsMatch(version, "^[0-9.]{1,40}$") || !Regex.IsMatch(build, "^[0-9.]{1,40}$")) throw new InvalidDataException();
        value = new JsonObject {
          ["edition"] = InventoryIdentity.Windows(snapshot["edition"]!.GetValue<string>()), ["version"] = version, ["build"] = build,
          ["architecture"] = snapshot["architecture"]!.DeepClone()
        };
        foreach (string optional in new[] { "installedAt", "lastBootAt", "uptimeHours" })
          if (snapshot[optional] is { } optionalValue) ((JsonObject)value)[optional] = optionalValue.DeepClone();
      }
      // Each antivirus entry keeps its normalized name and only the optional fields that pass
      // their checks; a bad optional field is dropped without failing the entry.
      if (value is JsonArray av && candidate.Key == Keys[4]) {
        var typed = av.Select(p => {
          JsonObject q = new() { ["name"] = InventoryIdentity.Antivirus(p!["name"]!.GetValue<string>()) };
          if (p["version"]?.GetValue<string>() is { } v && Regex.IsMatch(v, @"^[0-9][0-9., _+-]{0,63}$")) q["version"] = v;
          if (p["source"]?.GetValue<string>() is { } src && src is "windows_security_center" or "installed_software" or "defender_wmi") q["source"] = src;
          if (p["active"] is JsonValue activeNode && activeNode.TryGetValue<bool>(out var active)) q["active"] = active;
          if (p["signaturesUpToDate"] is JsonValue signaturesNode && signaturesNode.TryGetValue<bool>(out var upToDate)) q["signaturesUpToDate"] = upToDate;
          return q;
        }).ToArray();
        // Specific registered vendor names remain the authoritative typed evidence;
        // the broad classifier is only a fallback and can never replace them.
        bool specific = typed.Any(p => p["name"]?.GetValue<string>() != "Registered antivirus product");
        // Example: [ESET Security, Registered antivirus product, eset security] becomes [ESET
        // Security]. When every entry is generic, one Registered antivirus product remains.
        value = new JsonArray(typed.Where(p => !specific || p["name"]?.GetValue<string>() != "Registered antivirus product")
          .DistinctBy(p => p["name"]!.GetValue<string>(), StringComparer.OrdinalIgnoreCase).Select(JsonNode? (p) => p).ToArray());
      }
      // The identifier must be KB followed by 6 to 8 digits, e.g. KB5034441; anything else throws
      // and yields UNKNOWN.
      if (value is JsonObject update && candidate.Key == "windows_update.last_security_update" && !Regex.IsMatch(update["identifier"]!.GetValue<string>(), "^KB[0-9]{6,8}$")) throw new InvalidDataException();
    }
    catch { value = null; }
    return new JsonObject {
      ["key"] = candidate.Key, ["valueType"] = row.ValueType, ["assessmentStatus"] = value == null ? "UNKNOWN" : "OBSERVED", ["value"] = value
    };
  }
  /// <summary>
  /// One health payload: each key once (a probe still running from an earlier cycle is not rerun,
  /// its keys stay UNKNOWN), the light telemetry when there is one, and the collection time.
  /// </summary>
  public async Task<JsonObject> Collect(CancellationToken ct) {
    Dictionary<string, JsonObject> facts = [];
    foreach (ProbeDefinition probe in ProbeCatalog.All.Where(p => p.Keys.Any(Keys.Contains))) {
      IReadOnlyList<ObservationCandidate> values = [];
      SafeReason failure = SafeReason.PROVIDER_UNAVAILABLE;
      try {
        // A read from an earlier call that is still running counts as a timeout for this cycle.
        if (running.TryGetValue(probe.Code, out var previous) && !previous.IsCompleted) throw new TimeoutException();
        // The read gets no token, so cancellation and the timeout only end the wait while the task
        // keeps running.
        var task = Task.Run(() => provider.Read(probe.Code), CancellationToken.None);
        running[probe.Code] = task;
        // Observes the exception of an abandoned faulted read so it does not surface as an
        // unobserved task exception.
        _ = task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        // The wait is 10 seconds unless probeTimeout is given; a timeout throws TimeoutException
        // into the catch below.
        values = await task.WaitAsync(probeTimeout ?? TimeSpan.FromSeconds(10), ct);
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
      catch (Exception ex) { failure = WindowsCollector.Reason(ex); }
      foreach (string key in probe.Keys.Where(Keys.Contains)) {
        // Exactly one candidate is required, and taking two detects duplicates. Zero or two
        // candidates both become UNKNOWN with the failure reason, e.g. PROVIDER_UNAVAILABLE when a
        // successful probe omitted the key.
        var candidates = values.Where(v => v.Key == key).Take(2).ToArray();
        facts[key] = Project(candidates.Length == 1 ? candidates[0] : ObservationCandidate.Unknown(key, failure));
      }
    }
    JsonObject? light = null;
    if (lightTelemetry is not null)
      try { light = await lightTelemetry(ct); }
      catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
      catch { light = lightFailure?.Invoke(); }
    DateTimeOffset now = DateTimeOffset.UtcNow;
    JsonObject payload = new() {
      ["collectedAt"] = now.ToString("O"),
      ["observations"] = new JsonArray([.. Keys.Where(facts.ContainsKey).Select(k => (JsonNode)facts[k])])
    };
    if (light is not null) payload["lightTelemetry"] = light;
    LastDiagnostics = new(now, facts.ToDictionary(f => f.Key, f => f.Value["assessmentStatus"]!.GetValue<string>()));
    if (light is not null) {
      // Missing or unparseable telemetry times fall back to the collection time.
      DateTimeOffset At(JsonNode? n) => DateTimeOffset.TryParse(n?.GetValue<string>(), out var at) ? at : now;
      LastPerformance = new(At(light["collectedAt"]), light["status"]?.GetValue<string>() ?? "FAILED",
        [.. (light["sensorTelemetry"]?["providers"] as JsonArray ?? []).OfType<JsonObject>().Select(p => new SensorCollectorDiagnostics(
          p["source"]?.GetValue<string>() ?? "", p["status"]?.GetValue<string>() ?? "FAILED", p["errorCode"]?.GetValue<string>(), At(p["collectedAt"])))]);
      // Meters and volumes are refreshed only when telemetry exists; otherwise the earlier values
      // stay.
      LastMeters = EndpointDisplayProjection.Meters(light, true);
      LastVolumes = EndpointDisplayProjection.Volumes(light, true);
    }
    return payload;
  }
}

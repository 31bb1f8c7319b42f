using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZennoRio.SecurityCheck.Collectors;
using ZennoRio.SecurityCheck.Collectors.Inventory;
namespace ZennoRio.Security.Agent;
public sealed class HealthCollector(IWindowsProvider provider, TimeSpan? probeTimeout = null, Func<CancellationToken, Task<JsonObject>>? lightTelemetry = null, Func<JsonObject>? lightFailure = null) {
  public static readonly string[] Keys = ["endpoint.os.snapshot", "windows_update.service.state", "windows_update.pending_reboot", "windows_update.last_security_update", "antivirus.products", "antivirus.enabled", "antivirus.realtime", "antivirus.definitions_age_hours", "firewall.domain.enabled", "firewall.private.enabled", "firewall.public.enabled", "encryption.bitlocker.enabled", "encryption.encryption.state", "encryption.protection.enabled", "backup.products", "backup.job_detected", "backup.last_job_state", "backup.last_success_age_hours"];
  public HealthDiagnostics? LastDiagnostics { get; private set; }
  public PerformanceDiagnostics? LastPerformance { get; private set; }
  public EndpointMeters? LastMeters { get; private set; }
  public DisplayVolume[] LastVolumes { get; private set; } = [];
  private readonly Dictionary<ProbeCode, Task<IReadOnlyList<ObservationCandidate>>> running = [];
  public static JsonObject Project(ObservationCandidate candidate) {
    if (!Keys.Contains(candidate.Key)) throw new InvalidDataException("Health key allowlist");
    CatalogEntry row = CollectorCatalog.Entries.Single(e => e.Key == candidate.Key);
    JsonNode? value = null;
    try {
      CollectorCatalog.Validate(candidate, row.Module);
      value = candidate.Value?.DeepClone();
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
      if (value is JsonArray av && candidate.Key == Keys[4]) {
        var typed = av.Select(p => {
          JsonObject q = new() { ["name"] = InventoryIdentity.Antivirus(p!["name"]!.GetValue<string>()) };
          if (p["version"]?.GetValue<string>() is { } v && Regex.IsMatch(v, @"^[0-9][0-9., _+-]{0,63}$")) q["version"] = v;
          if (p["source"]?.GetValue<string>() is { } src && src is "windows_security_center" or "installed_software" or "defender_wmi") q["source"] = src;
          if (p["active"] is JsonValue jVal && jVal.TryGetValue<bool>(out var act)) q["active"] = act;
          if (p["signaturesUpToDate"] is JsonValue jsVal && jsVal.TryGetValue<bool>(out var su)) q["signaturesUpToDate"] = su;
          return q;
        }).ToArray();
        // Specific registered vendor names remain the authoritative typed evidence;
        // the broad classifier is only a fallback and can never replace them.
        bool specific = typed.Any(p => p["name"]?.GetValue<string>() != "Registered antivirus product");
        value = new JsonArray(typed.Where(p => !specific || p["name"]?.GetValue<string>() != "Registered antivirus product")
          .DistinctBy(p => p["name"]!.GetValue<string>(), StringComparer.OrdinalIgnoreCase).Select(JsonNode? (p) => p).ToArray());
      }
      if (value is JsonObject update && candidate.Key == "windows_update.last_security_update" && !Regex.IsMatch(update["identifier"]!.GetValue<string>(), "^KB[0-9]{6,8}$")) throw new InvalidDataException();
    }
    catch { value = null; }
    return new JsonObject {
      ["key"] = candidate.Key, ["valueType"] = row.ValueType, ["assessmentStatus"] = value == null ? "UNKNOWN" : "OBSERVED", ["value"] = value
    };
  }
}

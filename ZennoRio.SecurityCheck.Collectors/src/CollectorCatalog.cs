/*
 * Loads collector entries from an embedded JSON resource when the class initializes and compiles
 * one JSON Schema per key. Validate rejects a candidate whose key is not listed under the given
 * module or whose reason is undefined; a null value needs a reason other than NONE, and a present
 * value needs NONE and must pass its schema with format checks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Collectors;
public sealed record CatalogEntry(string Key, string Module, string ValueType, int Timeout, bool Counted, JsonObject Schema);
public static class CollectorCatalog
{
    public static readonly string[] Modules = ["ENDPOINT", "WINDOWS_UPDATE", "ANTIVIRUS", "FIREWALL", "ENCRYPTION", "ACCESS", "OFFICE", "SOFTWARE", "DATABASES", "BACKUP", "CLOUD_SYNC", "WIFI", "NETWORK"];
    public static readonly CatalogEntry[] Entries = JsonSerializer.Deserialize<CatalogEntry[]>(typeof(CollectorCatalog).Assembly.GetManifestResourceStream("ZennoRio.SecurityCheck.Collectors.collector-catalog.json")!, WireJson.Options)!;
    /// <summary>
    /// Duplicate keys make ToDictionary throw during type initialization.
    /// </summary>
    private static readonly Dictionary<string, JsonSchema> Validators = Entries.ToDictionary(e => e.Key, e => JsonSchema.FromText(e.Schema.ToJsonString()));
    public static void Validate(ObservationCandidate candidate, string module) { if (!Entries.Any(e => e.Key == candidate.Key && e.Module == module) || !Enum.IsDefined(candidate.Reason)) throw new InvalidDataException("Invalid collector schema."); if (candidate.Value is null) { if (candidate.Reason == SafeReason.NONE) throw new InvalidDataException("Unknown requires reason."); return; } if (candidate.Reason != SafeReason.NONE || !Validators[candidate.Key].Evaluate(candidate.Value, new() { RequireFormatValidation = true }).IsValid) throw new InvalidDataException("Invalid collector value."); }
}

/*
 * Holds one collected value or its absence and renders it as a version 2 wire object using its
 * catalog entry.
 */
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Collectors;
public sealed record ObservationCandidate(string Key, JsonNode? Value, SafeReason Reason = SafeReason.NONE)
{
    public DateTimeOffset CollectedAt { get; init; } = DateTimeOffset.UtcNow;
    public static ObservationCandidate Known(string key, object value) => new(key, WireJson.Node(value));
    public static ObservationCandidate Unknown(string key, SafeReason reason = SafeReason.PROVIDER_UNAVAILABLE) => new(key, null, reason);
    /// <summary>
    /// Single throws unless exactly one catalog entry has this key. A null value reports
    /// NOT_APPLICABLE only for that reason, else UNKNOWN, with confidence 0; NETWORK keys other
    /// than network.configuration get source NETWORK_LOCAL.
    /// </summary>
    public JsonObject ToWire() { var c = CollectorCatalog.Entries.Single(e => e.Key == Key); return new JsonObject { ["schemaVersion"] = 2, ["key"] = Key, ["module"] = c.Module, ["valueType"] = c.ValueType, ["value"] = Value?.DeepClone(), ["assessmentStatus"] = Value is null ? Reason == SafeReason.NOT_APPLICABLE ? "NOT_APPLICABLE" : "UNKNOWN" : "OBSERVED", ["collectedAt"] = CollectedAt.ToString("O"), ["source"] = c.Module == "NETWORK" && Key != "network.configuration" ? "NETWORK_LOCAL" : "WINDOWS_LOCAL", ["confidence"] = Value is null ? 0 : 1, ["safeReason"] = Reason.ToString() }; }
}

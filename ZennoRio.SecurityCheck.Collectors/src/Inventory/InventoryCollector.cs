/*
 * Defines the record that Windows inventory collection produces and the interface that supplies
 * those records by area. Each fact holds a key, an optional JSON value, a source and a status, and
 * its factories set the status and reason. Interface members with bodies are defaults: most report
 * an unsupported fact, while Integrations reports an envelope built from an empty provider list.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Contracts;
using ZennoRio.SecurityCheck.Core;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public sealed record WindowsInventoryFact(
    string Key,
    JsonNode? Value,
    string Source,
    string Status,
    string? Reason = null,
    string? EvidenceKey = null)
{
    /// <summary>
    /// The value is serialized with WireJson.Options so its JSON node follows the shared wire
    /// settings.
    /// </summary>
    public static WindowsInventoryFact Known(string key, object value, string source, string? evidenceKey = null)
        => new(key, JsonSerializer.SerializeToNode(value, WireJson.Options), source, "OBSERVED", EvidenceKey: evidenceKey);
    /// <summary>
    /// Partial facts keep the value but always carry reason COLLECTION_ERROR and no evidence key.
    /// </summary>
    public static WindowsInventoryFact Partial(string key, object value, string source)
        => new(key, JsonSerializer.SerializeToNode(value, WireJson.Options), source, "PARTIAL", Reason: "COLLECTION_ERROR");
    /// <summary>
    /// Value is null; only reason "NOT_SUPPORTED" yields status UNSUPPORTED, so the default
    /// PROVIDER_UNAVAILABLE yields UNKNOWN.
    /// </summary>
    public static WindowsInventoryFact Unknown(string key, string source, string reason = "PROVIDER_UNAVAILABLE", string? evidenceKey = null)
        => new(key, null, source, reason == "NOT_SUPPORTED" ? "UNSUPPORTED" : "UNKNOWN", reason, evidenceKey);
}

public interface IWindowsInventorySource
{
    /// <summary>
    /// These five members have no default body, so every implementation must provide them.
    /// </summary>
    IReadOnlyList<WindowsInventoryFact> Identity(string agentId);
    IReadOnlyList<WindowsInventoryFact> OperatingSystem();
    IReadOnlyList<WindowsInventoryFact> Hardware();
    IReadOnlyList<WindowsInventoryFact> NetworkAdapters();
    /// <summary>
    /// Returns one fact for all drives, unlike the list-returning members above.
    /// </summary>
    WindowsInventoryFact BitLockerDrives();
    WindowsInventoryFact Telemetry() => WindowsInventoryFact.Unknown("hardware.telemetry", "windows_collector", "NOT_SUPPORTED");
    WindowsInventoryFact Advanced() => WindowsInventoryFact.Unknown("hardware.advanced", "windows_collector", "NOT_SUPPORTED");
    WindowsInventoryFact Integrations() => WindowsInventoryFact.Known(
        "integrations.local",
        LocalIntegrationInventory.Envelope(LocalIntegrationInventory.MissingProviders([])),
        "windows_collector");
    WindowsInventoryFact Details() => WindowsInventoryFact.Unknown("hardware.details", "windows_collector", "NOT_SUPPORTED");
    WindowsInventoryFact Performance() => WindowsInventoryFact.Unknown("operations.performance", "windows_collector", "NOT_SUPPORTED");
    WindowsInventoryFact Reliability() => WindowsInventoryFact.Unknown("operations.reliability", "windows_collector", "NOT_SUPPORTED");
    WindowsInventoryFact NetworkQuality() => WindowsInventoryFact.Unknown("operations.networkQuality", "windows_collector", "NOT_SUPPORTED");
}

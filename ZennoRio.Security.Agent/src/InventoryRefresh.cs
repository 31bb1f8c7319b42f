/*
 * Decides whether captured inventory is current and builds the configuration status note shown to
 * the user. Capture times are read from payload JSON, and a retry delay comes from random input.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Inventory;
namespace ZennoRio.Security.Agent;

public static class InventoryRefresh {
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(2);
    /// <summary>
    /// A time in the future is never current; e.g. a capture three hours ago is stale.
    /// </summary>
    public static bool Current(DateTimeOffset at, DateTimeOffset now) => at <= now && now - at <= FreshFor;
    // The caller supplies uniform random material in [0, 1]; the delay spans
    // 20-40 seconds.
    public static TimeSpan RecoveryDelay(double random)
        => TimeSpan.FromSeconds(20 + 20 * Math.Clamp(random, 0, 1));
    /// <summary>
    /// The inventory's own collectedAt wins, and completedAt is used only when that is missing or
    /// unparseable.
    /// </summary>
    public static DateTimeOffset? CapturedAt(JsonObject? payload)
        => At((payload?["windowsInventory"] as JsonObject)?["collectedAt"])
           ?? At(payload?["completedAt"]);
    internal static DateTimeOffset? At(JsonNode? node)
        => node is JsonValue v && v.TryGetValue(out string? text)
           && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed)
           ? parsed : null;
    public static bool CanShowConfiguration(EndpointPresentation? endpoint, DateTimeOffset now)
        => endpoint is { } current && current.At <= now;
    public static string ConfigurationNote(EndpointPresentation? endpoint, DateTimeOffset now) {
        if (endpoint == null) return "Konfiguracija još nije prikupljena.";
        // A capture time ahead of the clock gets a separate note instead of a timestamp.
        if (endpoint.At > now) return "Vreme inventara nije ispravno · čeka se novo očitavanje.";
        string value = endpoint.At.ToLocalTime().ToString("dd.MM.yyyy. HH:mm", CultureInfo.InvariantCulture);
        return Current(endpoint.At, now) ? "Poslednje očitavanje: " + value
            : "Poslednja poznata konfiguracija: " + value + " · osvežavanje kasni";
    }
}

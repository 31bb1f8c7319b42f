using System.Text;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>
/// Bounds extensions.operationalEvidence of an assembled inventory.
/// </summary>
public static class OperationalEvidenceBudget
{
    public const int PartBytes = 24_576, TotalBytes = 49_152;

    /// <summary>
    /// Parts are taken in the order performance, reliability, networkQuality. A part over PartBytes
    /// UTF-8 bytes, or one that takes the running total over TotalBytes, becomes its FAILED
    /// RESPONSE_LIMIT placeholder, whose own size still counts toward the total.
    /// </summary>
    public static void Apply(JsonObject inventory)
    {
        if (inventory["extensions"]?["operationalEvidence"] is not JsonObject evidence) return;
        var now = DateTimeOffset.UtcNow;
        var total = 0;
        foreach (var (name, empty) in new (string, Func<JsonObject>)[]
        {
            ("performance", () => PerformanceEvidence.Empty("FAILED", "RESPONSE_LIMIT", now)),
            ("reliability", () => ReliabilityEvidence.Empty("FAILED", "RESPONSE_LIMIT", now)),
            ("networkQuality", () => NetworkQualityEvidence.Empty("FAILED", "RESPONSE_LIMIT", now))
        })
        {
            if (evidence[name] is not { } part) continue;
            var size = Encoding.UTF8.GetByteCount(part.ToJsonString());
            if (size > PartBytes || total + size > TotalBytes)
            {
                var placeholder = empty();
                evidence[name] = placeholder;
                size = Encoding.UTF8.GetByteCount(placeholder.ToJsonString());
            }
            total += size;
        }
    }
}

using System.Globalization;
using System.Text.Json.Nodes;

namespace ZennoRio.Security.Scanner;

internal sealed record ScannerPhysicalDisk(string? Name, bool IsSystemDisk, string? BusType, string? MediaType, long? CapacityBytes);

/// <summary>
/// The physical disks of an inventory as the disk tiles show them.
/// </summary>
internal static class ScannerDiskPresentation
{
    private static readonly NumberFormatInfo Comma = new() { NumberDecimalSeparator = "," };

    /// <summary>
    /// The disks of the one hardware.physicalDisks fact whose status is OBSERVED or PARTIAL; a
    /// missing, repeated or unconfirmed fact gives no disks.
    /// </summary>
    internal static IReadOnlyList<ScannerPhysicalDisk> Read(JsonObject? inventory)
    {
        var facts = (inventory?["facts"] as JsonArray)?.OfType<JsonObject>().Where(f => Text(f["key"]) == "hardware.physicalDisks").ToArray() ?? [];
        if (facts.Length != 1 || Text(facts[0]["status"]) is not ("OBSERVED" or "PARTIAL") || facts[0]["value"] is not JsonArray disks) return [];
        return disks.OfType<JsonObject>().Select(d => new ScannerPhysicalDisk(Text(d["name"]),
            d["isSystemDisk"] is JsonValue system && system.TryGetValue(out bool isSystem) && isSystem, Text(d["busType"]), Text(d["mediaType"]),
            d["capacityBytes"] is JsonValue capacity && capacity.TryGetValue(out long bytes) ? bytes : null)).ToArray();
    }

    /// <summary>
    /// An NVMe bus names the type; otherwise the reported media type does.
    /// </summary>
    internal static string? Type(ScannerPhysicalDisk disk) => disk.BusType == "NVME" ? "NVMe" : disk.MediaType;

    /// <summary>
    /// Decimal units: whole gigabytes under 1000 GB ("512 GB"), else terabytes with at most one
    /// decimal, a comma except in English ("1,5 TB", "1.5 TB", "2 TB"). Null for no or no positive
    /// capacity.
    /// </summary>
    internal static string? Capacity(ScannerPhysicalDisk disk, string locale)
    {
        if (disk.CapacityBytes is not > 0) return null;
        var gigabytes = disk.CapacityBytes.Value / 1e9;
        return gigabytes < 1000 ? $"{Math.Round(gigabytes):0} GB" : (gigabytes / 1000).ToString("0.#", locale == "ENG" ? CultureInfo.InvariantCulture : Comma) + " TB";
    }

    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : null;
}

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

/// <summary>Projects `smartctl --json --all /dev/pdN` into the STORAGE_SMART row the SMART cache accepts.</summary>
public static class SmartctlInventory
{
    /// <summary>
    /// Gives exactly the keys of the cache's row; a value outside the cache's bounds becomes null. The
    /// device must be /dev/pd{diskNumber}. Status is PARTIAL when smartctl's exit status has any of its
    /// three failure bits set or the health verdict is missing, else SUCCESS.
    /// </summary>
    public static JsonObject Parse(JsonNode? document, int diskNumber)
    {
        if (document is not JsonObject root || root["smartctl"] is not JsonObject smartctl || root["device"] is not JsonObject device)
            throw new InvalidDataException("RESPONSE_INVALID");
        if (IntegrationProjection.Text(device["name"], 40) != "/dev/pd" + diskNumber) throw new InvalidDataException("DEVICE_IDENTITY_MISMATCH");
        var nvme = root["nvme_smart_health_information_log"] as JsonObject;
        var attributes = (root["ata_smart_attributes"]?["table"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? [];
        JsonNode? Attribute(int id) => attributes.FirstOrDefault(a => IntegrationProjection.Count(a["id"]) == id)?["raw"]?["value"];
        string? Text(JsonNode? node)
        {
            var text = IntegrationProjection.Text(node, 160);
            return text is not null && !Regex.IsMatch(text, @"(?:password|token|secret|cookie|api.?key)\s*[:=]", RegexOptions.IgnoreCase) ? text : null;
        }
        long? Bounded(JsonNode? node, long maximum) => IntegrationProjection.Count(node) is { } value && value <= maximum ? value : null;
        double? temperature = root["temperature"]?["current"] is JsonValue current && current.TryGetValue<double>(out var celsius)
            && double.IsFinite(celsius) && celsius is >= -50 and <= 200 ? celsius : null;
        string? health = root["smart_status"]?["passed"] is JsonValue passed && passed.TryGetValue<bool>(out var ok) ? ok ? "HEALTHY" : "UNHEALTHY" : null;
        var exit = IntegrationProjection.Count(smartctl["exit_status"]);
        return new JsonObject
        {
            ["kind"] = "STORAGE_SMART", ["diskNumber"] = diskNumber,
            ["model"] = Text(root["model_name"]), ["serial"] = Text(root["serial_number"]), ["firmware"] = Text(root["firmware_version"]),
            ["capacityBytes"] = IntegrationProjection.Count(root["user_capacity"]?["bytes"]) ?? IntegrationProjection.Count(root["nvme_total_capacity"]),
            ["healthStatus"] = health, ["temperatureC"] = temperature,
            ["powerOnHours"] = IntegrationProjection.Counter(root["power_on_time"]?["hours"] ?? nvme?["power_on_hours"]),
            ["powerCycles"] = IntegrationProjection.Counter(root["power_cycle_count"] ?? nvme?["power_cycles"]),
            ["wearPercent"] = Bounded(nvme?["percentage_used"], 255),
            ["availableSparePercent"] = Bounded(nvme?["available_spare"], 100),
            ["criticalWarning"] = Bounded(nvme?["critical_warning"], 255),
            ["unsafeShutdowns"] = IntegrationProjection.Counter(nvme?["unsafe_shutdowns"]),
            ["mediaErrors"] = IntegrationProjection.Counter(nvme?["media_errors"]),
            ["errorLogEntries"] = IntegrationProjection.Counter(nvme?["num_err_log_entries"]),
            ["reallocatedSectors"] = IntegrationProjection.Counter(Attribute(5)),
            ["pendingSectors"] = IntegrationProjection.Counter(Attribute(197)),
            ["uncorrectableSectors"] = IntegrationProjection.Counter(Attribute(198)),
            ["source"] = "smartctl_json",
            ["status"] = exit is null || (exit.Value & 7) != 0 || health is null ? "PARTIAL" : "SUCCESS"
        };
    }
}

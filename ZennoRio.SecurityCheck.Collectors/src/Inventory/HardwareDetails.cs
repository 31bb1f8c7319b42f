/*
 * Builds the hardware.details fact from memory topology, BIOS data read through
 * LibreHardwareMonitor's SMBIOS parser, batteries and wireless adapters, each part carrying its
 * own status. Empty produces the same shape with one given status for every part.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;
public static class HardwareDetails
{
    private const string Source = "librehardwaremonitor_smbios";
    private const string Field = "hardware.details";

    public static JsonObject Empty(string status) => new() { ["schemaVersion"] = 1, ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["memoryTopology"] = MemoryTopology.Empty(status), ["bios"] = new JsonObject { ["status"] = status, ["vendor"] = null, ["version"] = null, ["releasedOn"] = null, ["source"] = Source }, ["batteries"] = new JsonObject { ["status"] = status, ["items"] = new JsonArray() }, ["wireless"] = WirelessInventory.Empty(status, null) };

    public static WindowsInventoryFact Read()
    {
        var memoryTopology = MemoryTopology.Read();
        JsonObject bios;
        try
        {
            var value = new LibreHardwareMonitor.Hardware.SMBios().Bios;
            var vendor = IntegrationProjection.Text(JsonValue.Create(value?.Vendor), 200);
            var version = IntegrationProjection.Text(JsonValue.Create(value?.Version), 200);
            var releasedAt = value?.Date;
            // A date before 1980 or after today's UTC date is dropped; kept dates are written
            // yyyy-MM-dd in the invariant culture.
            string? releasedOn = releasedAt is { Year: >= 1980, Date: var date } && date <= DateTime.UtcNow.Date ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            // A missing vendor or version yields PARTIAL, while an exception from the SMBIOS read
            // gives FAILED with every field null.
            bios = new() { ["status"] = vendor is not null && version is not null ? "SUCCESS" : "PARTIAL", ["vendor"] = vendor, ["version"] = version, ["releasedOn"] = releasedOn, ["source"] = Source };
        }
        catch { bios = new() { ["status"] = "FAILED", ["vendor"] = null, ["version"] = null, ["releasedOn"] = null, ["source"] = Source }; }
        return WindowsInventoryFact.Known(Field, new JsonObject { ["schemaVersion"] = 1, ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["memoryTopology"] = memoryTopology, ["bios"] = bios, ["batteries"] = BatteryDetails.Read(), ["wireless"] = WirelessInventory.Read() }, "windows_collector", null);
    }
}

/*
 * Reads battery inventory from the WMI root\WMI namespace and returns a JSON object holding a
 * status and an items array. Read first queries static battery data. It then joins each static row
 * to three per-battery tables by InstanceName plus a nonzero Tag. One CollectorContext per call
 * carries the query function and a Partial flag. Any failed table, unmatched row or missing
 * capacity sets that flag, which turns a final SUCCESS into PARTIAL.
 */
using System.Management;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Integrations;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;
public static class BatteryDetails
{
    private const string Source = "wmi_battery";

    /// <summary>
    /// Wear percent rounded to two decimals: designed 50000 and full 42500 give 10000*7500/50000 =
    /// 1500, divided by 100 to 15. It is null unless both values are positive and full does not
    /// exceed designed.
    /// </summary>
    public static double? Wear(long? designed, long? full) => designed is > 0 && full is > 0 && full <= designed ? Math.Round(10000d * (designed.Value - full.Value) / designed.Value, MidpointRounding.AwayFromZero) / 100d : null;
    /// <summary>
    /// Keeps only values strictly between 0 and uint.MaxValue, so zero, the all-ones value and
    /// non-numbers become null.
    /// </summary>
    public static long? Capacity(object? value) => WindowsInventorySource.Number(value) is > 0 and < uint.MaxValue ? WindowsInventorySource.Number(value) : null;
    public static JsonObject Read() => Read(Query);
    public static JsonObject Read(Func<string, string[], QueryResult> query)
    {
        var ctx = new CollectorContext(query); var staticData = Checked("BatteryStaticData", ["InstanceName", "Tag", "DeviceName", "ManufactureName", "DesignedCapacity", "Capabilities"], ctx);
        // Without static rows there is nothing to join, so the static status passes through with
        // no items; a successful query with zero rows reports SUCCESS and an empty list.
        if (staticData.Status != "SUCCESS" || staticData.Rows.Length == 0) return new JsonObject { ["status"] = staticData.Status, ["items"] = new JsonArray() };
        // Failure of these tables only sets Partial and leaves their matches null.
        var full = Require("BatteryFullChargedCapacity", ["InstanceName", "Tag", "FullChargedCapacity"], ctx); var cycle = Require("BatteryCycleCount", ["InstanceName", "Tag", "CycleCount"], ctx); var statusRows = Require("BatteryStatus", ["InstanceName", "Tag", "Voltage", "RemainingCapacity", "Charging", "Discharging", "PowerOnline"], ctx); JsonArray items = [];
        // A null or repeated InstanceName is skipped as ambiguous. Capacities count only when
        // Capabilities is present with bit 0x40000000 clear. The kind tests 0x20000000 before
        // 0x80000000, so both bits read as UPS. A cycle count of uint.MaxValue becomes null. The
        // index is the count before adding, numbering kept items from 0.
        foreach (var group in staticData.Rows.GroupBy(r => r["InstanceName"] as string, StringComparer.Ordinal)) { if (group.Key is null || group.Count() != 1) { ctx.Partial = true; continue; } var row = group.Single(); var tag = WindowsInventorySource.Number(row["Tag"]); var fullRow = Match(full, group.Key, tag); var cycleRow = Match(cycle, group.Key, tag); var statusRow = Match(statusRows, group.Key, tag); var capabilities = WindowsInventorySource.Number(row["Capabilities"]); var physical = capabilities is not null && (capabilities.Value & 0x40000000L) == 0; var designedCapacity = physical ? Capacity(row["DesignedCapacity"]) : null; var fullCapacity = physical ? Capacity(Get(fullRow, "FullChargedCapacity")) : null; var cycles = WindowsInventorySource.Number(Get(cycleRow, "CycleCount")); if (cycles == uint.MaxValue) cycles = null; var remaining = WindowsInventorySource.Number(Get(statusRow, "RemainingCapacity")); if (designedCapacity is null || fullCapacity is null || fullRow is null || statusRow is null || cycleRow is null) ctx.Partial = true; items.Add(new JsonObject { ["index"] = items.Count, ["kind"] = capabilities is null ? "UNKNOWN" : (capabilities.Value & 0x20000000L) != 0 ? "UPS" : (capabilities.Value & 0x80000000L) != 0 ? "SYSTEM_BATTERY" : "UNKNOWN", ["name"] = Text(row["DeviceName"]), ["manufacturer"] = Text(row["ManufactureName"]), ["designedCapacityMwh"] = designedCapacity, ["fullChargeCapacityMwh"] = fullCapacity, ["remainingCapacityMwh"] = physical && remaining is < uint.MaxValue ? remaining : null, ["cycleCount"] = cycles, ["wearPercent"] = Wear(designedCapacity, fullCapacity), ["voltageMv"] = Capacity(Get(statusRow, "Voltage")), ["charging"] = Boolean(Get(statusRow, "Charging")), ["discharging"] = Boolean(Get(statusRow, "Discharging")), ["powerOnline"] = Boolean(Get(statusRow, "PowerOnline")), ["source"] = Source }); }
        // FAILED when every static row was skipped; otherwise any Partial flag downgrades the
        // result to PARTIAL.
        return new JsonObject { ["status"] = items.Count == 0 ? "FAILED" : ctx.Partial ? "PARTIAL" : "SUCCESS", ["items"] = items };
    }
    /// <summary>
    /// Returns a row only when exactly one row shares both name and tag; a null or zero tag never
    /// matches.
    /// </summary>
    private static Dictionary<string, object>? Match(Dictionary<string, object>[] rows, string name, long? tag) { if (tag is null or 0) return null; Dictionary<string, object>[] matches = [.. rows.Where(r => r["InstanceName"] as string == name && WindowsInventorySource.Number(r["Tag"]) == tag)]; return matches.Length == 1 ? matches[0] : null; }
    private static object? Get(Dictionary<string, object>? row, string name) => row?.GetValueOrDefault(name);
    private static bool? Boolean(object? value) => value is bool flag ? flag : null;
    private static string? Text(object? value) => value is string text ? IntegrationProjection.Text(JsonValue.Create(text), 200) : null;
    /// <summary>
    /// An exception, an unknown status or more than 16 rows all collapse to FAILED with no rows.
    /// </summary>
    private static QueryResult Checked(string query, string[] selected, CollectorContext ctx) { try { var result = ctx.Query(query, selected); return result.Status is "SUCCESS" or "UNSUPPORTED" or "FAILED" && result.Rows.Length <= 16 ? result : new("FAILED", []); } catch { return new("FAILED", []); } }
    private static Dictionary<string, object>[] Require(string query, string[] selected, CollectorContext ctx) { var r = Checked(query, selected, ctx); if (r.Status != "SUCCESS") ctx.Partial = true; return r.Status == "SUCCESS" ? r.Rows : []; }
    private static QueryResult Query(string query, string[] selected)
    {
        var selector = string.Join(',', selected); var searcher = new ManagementObjectSearcher($"root\\WMI", $"SELECT {selector} FROM {query}"); searcher.Options.Timeout = TimeSpan.FromSeconds(5);
        var rows = searcher.Get(); if (rows is not ManagementObjectCollection collection) throw new InvalidOperationException();
        List<Dictionary<string, object>> output = [];
        // Throws on the 17th row, which Checked turns into FAILED; the finally block disposes the
        // objects either way.
        try { foreach (ManagementObject row in collection) { Dictionary<string, object> item = []; foreach (var field in selected) item[field] = row[field]; output.Add(item); if (output.Count > 16) throw new InvalidOperationException(); } }
        finally { foreach (ManagementObject? row in collection) row?.Dispose(); }
        return new("SUCCESS", [.. output]);
    }
    public sealed record QueryResult(string Status, Dictionary<string, object>[] Rows);
    private sealed class CollectorContext(Func<string, string[], QueryResult> query) { public Func<string, string[], QueryResult> Query { get; } = query; public bool Partial { get; set; } }
}

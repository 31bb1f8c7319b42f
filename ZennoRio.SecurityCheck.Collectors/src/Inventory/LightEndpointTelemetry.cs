/*
 * Takes a one-shot snapshot of CPU load, physical memory, fixed-drive space, network byte counters
 * and uptime as JSON, with a status for each component. Read starts from the all-failed shape that
 * Empty builds and probes each section in its own try block, so one failure leaves the rest
 * intact. Overall folds the component statuses into one value. AttachSensors merges a finished
 * snapshot's CPU reading with sensor parts collected separately.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class LightEndpointTelemetry
{
    /// <summary>
    /// This is 2^53 − 1, the largest integer a double holds exactly; any count above it is treated
    /// as a failed reading.
    /// </summary>
    private const ulong SafeMax = 9_007_199_254_740_991;
    public static JsonObject Empty(string installationId, string reason) => new()
    {
        ["schemaVersion"] = 1,
        ["installationId"] = installationId,
        ["hostname"] = Environment.MachineName,
        ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O"),
        ["status"] = "FAILED",
        ["uptimeSeconds"] = null,
        ["cpuPercent"] = null,
        ["sampleWindowMs"] = 250,
        ["memory"] = null,
        ["volumes"] = new JsonArray(),
        ["interfaces"] = new JsonArray(),
        ["collectors"] = new JsonArray(new[] { "CPU", "MEMORY", "VOLUMES", "NETWORK", "UPTIME" }.Select(k => (JsonNode?)new JsonObject { ["component"] = k, ["status"] = "FAILED", ["errorCode"] = reason, ["source"] = k == "NETWORK" ? "dotnet_windows_iphelper" : "windows_api" }).ToArray())
    };
    public static JsonObject Read(string installationId)
    {
        // Sections whose probe throws keep the nulls and empty arrays from Empty. Meanwhile c
        // gathers the real results for each component and replaces Empty's placeholder collectors
        // at the end.
        var o = Empty(installationId, "COLLECTION_ERROR"); var c = new JsonArray();
        // A null CPU value counts as UNSUPPORTED only when the part itself reports UNSUPPORTED;
        // otherwise it is FAILED. CPU is recorded first, which AttachSensors relies on when it
        // reads collectors[0].
        try { var cpuFact = HardwareTelemetry.ReadPart("windows_api").Value; var cpu = cpuFact?["cpuPercent"]?.GetValue<double>(); var unsupported = cpuFact?["status"]?.GetValue<string>() == "UNSUPPORTED"; o["cpuPercent"] = cpu; Add("CPU", cpu is null ? unsupported ? "UNSUPPORTED" : "FAILED" : "SUCCESS", cpu is null ? unsupported ? "NOT_SUPPORTED" : "COLLECTION_ERROR" : null); } catch { Add("CPU", "FAILED", "COLLECTION_ERROR"); }
        // Length must hold the struct size before the call. A false return, a zero or oversized
        // total, or available memory above the total all fall to the catch and leave memory null.
        try { var s = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() }; if (!GlobalMemoryStatusEx(ref s) || s.Total is 0 or > SafeMax || s.Available > s.Total) throw new InvalidDataException(); o["memory"] = new JsonObject { ["totalBytes"] = (long)s.Total, ["availableBytes"] = (long)s.Available, ["source"] = "windows_api" }; Add("MEMORY", "SUCCESS"); }
        catch { Add("MEMORY", "FAILED", "COLLECTION_ERROR"); }
        // Bit i of the mask is drive 'A'+i, so a mask of 5 (binary 101) gives A:\ and C:\. Only
        // drives of type 3 are queried, and a drive that fails still gets a row of nulls. Any
        // failure gives PARTIAL if some row has sizes, otherwise FAILED; no qualifying drives
        // gives UNSUPPORTED.
        try { var mask = GetLogicalDrives(); if (mask == 0) throw new IOException(); var vols = new JsonArray(); var partial = false; for (var i = 0; i < 26; i++) { if ((mask & (1 << i)) == 0) continue; var root = $"{(char)('A' + i)}:\\"; if (GetDriveType(root) != 3) continue; try { if (!GetDiskFreeSpaceEx(root, out var free, out var total, out var totalFree) || total == 0 || total > SafeMax || free > total || totalFree > SafeMax) throw new IOException(); vols.Add(new JsonObject { ["drive"] = root, ["callerCapacityBytes"] = (long)total, ["callerFreeBytes"] = (long)free, ["totalFreeBytes"] = (long)totalFree, ["source"] = "windows_api" }); } catch { partial = true; vols.Add(new JsonObject { ["drive"] = root, ["callerCapacityBytes"] = null, ["callerFreeBytes"] = null, ["totalFreeBytes"] = null, ["source"] = "windows_api" }); } } o["volumes"] = vols; Add("VOLUMES", partial ? vols.Any(r => r?["callerFreeBytes"] is not null) ? "PARTIAL" : "FAILED" : vols.Count == 0 ? "UNSUPPORTED" : "SUCCESS", partial ? "COLLECTION_ERROR" : vols.Count == 0 ? "NOT_SUPPORTED" : null); }
        catch { Add("VOLUMES", "FAILED", "COLLECTION_ERROR"); }
        // Only interfaces that are up and not loopback count, capped at 32. A longer list, an Id
        // that is not a GUID (skipped) or a counter outside 0..2^53−1 (left null) marks the result
        // partial. For example, 40 interfaces keep the first 32 and report PARTIAL if any kept row
        // has a counter.
        try { var ns = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToArray(); var arr = new JsonArray(); var partial = ns.Length > 32; foreach (var n in ns.Take(32)) { if (!Guid.TryParse(n.Id, out var id)) { partial = true; continue; } long? rx = null, tx = null; try { var st = n.GetIPStatistics(); if (st.BytesReceived is >= 0 and <= 9_007_199_254_740_991) rx = st.BytesReceived; if (st.BytesSent is >= 0 and <= 9_007_199_254_740_991) tx = st.BytesSent; } catch { } if (rx is null || tx is null) partial = true; arr.Add(new JsonObject { ["interfaceId"] = id.ToString("D"), ["bytesReceived"] = rx, ["bytesSent"] = tx, ["source"] = "dotnet_windows_iphelper" }); } o["interfaces"] = arr; Add("NETWORK", partial ? arr.Any(r => r?["bytesReceived"] is not null || r?["bytesSent"] is not null) ? "PARTIAL" : "FAILED" : arr.Count == 0 ? "UNSUPPORTED" : "SUCCESS", partial ? "COLLECTION_ERROR" : arr.Count == 0 ? "NOT_SUPPORTED" : null); }
        catch { Add("NETWORK", "FAILED", "COLLECTION_ERROR"); }
        try { var up = GetTickCount64() / 1000; if (up > SafeMax) throw new InvalidDataException(); o["uptimeSeconds"] = (long)up; Add("UPTIME", "SUCCESS"); } catch { Add("UPTIME", "FAILED", "COLLECTION_ERROR"); }
        // The timestamp is set again here, so collectedAt marks the end of collection.
        o["collectors"] = c; o["collectedAt"] = DateTimeOffset.UtcNow.ToString("O"); o["status"] = Overall(c); return o;
        void Add(string n, string st, string? error = null) => c.Add(new JsonObject { ["component"] = n, ["status"] = st, ["errorCode"] = error, ["source"] = n == "NETWORK" ? "dotnet_windows_iphelper" : "windows_api" });
    }
    /// <summary>
    /// All SUCCESS gives SUCCESS; otherwise any SUCCESS or PARTIAL gives PARTIAL; otherwise FAILED.
    /// So SUCCESS plus UNSUPPORTED yields PARTIAL, and an empty array yields SUCCESS.
    /// </summary>
    public static string Overall(JsonArray collectors)
        => collectors.All(c => c?["status"]?.GetValue<string>() == "SUCCESS") ? "SUCCESS" : collectors.Any(c => c?["status"]?.GetValue<string>() is "SUCCESS" or "PARTIAL") ? "PARTIAL" : "FAILED";
    public static JsonObject AttachSensors(JsonObject captured, IReadOnlyList<WindowsInventoryFact> sensorParts)
    {
        var clone = (JsonObject)captured.DeepClone();
        // Works on a deep copy, leaving captured unchanged. It rebuilds a windows_api part from
        // the snapshot's CPU value and from collectors[0]'s error code, which is the CPU entry in
        // Read's order.
        var captureProvider = HardwareTelemetry.Part("windows_api", [], clone["cpuPercent"]?.GetValue<double>(), clone["collectors"]?[0]?["errorCode"]?.GetValue<string>());
        var value = captureProvider.Value!.AsObject();
        // Both timestamps take the snapshot's collection time, not the time AttachSensors runs.
        value["collectedAt"] = clone["collectedAt"]!.DeepClone();
        value["providers"]![0]!["collectedAt"] = clone["collectedAt"]!.DeepClone();
        clone["sensorTelemetry"] = HardwareTelemetry.Merge([.. new[] { captureProvider }, .. sensorParts]).Value!.DeepClone();
        return clone;
    }
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
    [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
    [DllImport("kernel32.dll")] private static extern uint GetLogicalDrives();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern uint GetDriveType(string rootPath);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool GetDiskFreeSpaceEx(string directory, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);
    [StructLayout(LayoutKind.Sequential)] private struct MemoryStatusEx { public uint Length, Load; public ulong Total, Available, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, Extended; }
}

/*
 * Builds the hardware.telemetry inventory fact from CPU load, measured with Windows system times,
 * and from temperature and load sensors reported by several hardware providers. ReadPart reads one
 * source and hands the result to Part, which projects it into a JSON node with its own status,
 * warnings and a single providers entry. Merge takes those per-source facts by position in Sources
 * order, pools their sensors and CPU value, and projects them again so the overall status and
 * warnings cover every provider. Project is the shared step in both paths: it checks samples
 * through Sanitize, collapses duplicates, caps the list at 64 and derives status and warnings.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
namespace ZennoRio.SecurityCheck.Collectors.Inventory;
public static class HardwareTelemetry
{
    /// <summary>
    /// Order matters because Merge pairs the i-th part with the i-th entry; only windows_api
    /// supplies cpuPercent, and Sanitize accepts the other five as sensor sources.
    /// </summary>
    public static readonly string[] Sources = ["windows_api", "librehardwaremonitor", "amd_adl", "nvidia_nvml", "intel_igcl", "core_temp_shmem"];
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll")] private static extern uint GetActiveProcessorCount(ushort groupNumber);

    public static bool CpuScopeSupported(uint logicalProcessors) => logicalProcessors is > 0 and <= 64;
    public static bool HasTemperature(HardwareSensor s) => s.Kind == "TEMPERATURE" && s.Value is not null;

    /// <summary>
    /// Kernel time from GetSystemTimes already includes idle time, so busy time is kernel plus user
    /// minus idle. For example, deltas of idle 600, kernel 800 and user 200 give a total of 1000
    /// and 40.0 percent. Counters that go backwards, a zero interval, or idle above total give
    /// null.
    /// </summary>
    public static double? CpuPercent(long idleBefore, long kernelBefore, long userBefore, long idleAfter, long kernelAfter, long userAfter)
    {
        var idle = idleAfter - idleBefore;
        var kernel = kernelAfter - kernelBefore;
        var user = userAfter - userBefore;
        var total = kernel + user;
        return idle < 0 || kernel < 0 || user < 0 || total <= 0 || idle > total
            ? null
            : Math.Round(100.0 * (total - idle) / total, 2);
    }
    public static HardwareSensor? Sanitize(HardwareSensor sample)
    {
        // Returns null so the sample is dropped entirely when its text, source, kind or unit is
        // invalid or the provider's own check fails.
        if (sample.Hardware.Length is > 160 or 0 || sample.Name.Length is > 160 or 0
            || sample.Hardware.Any(char.IsControl) || sample.Name.Any(char.IsControl)
            || sample.Source is not ("librehardwaremonitor" or "amd_adl" or "nvidia_nvml" or "intel_igcl" or "core_temp_shmem")
            || sample.Kind is not ("TEMPERATURE" or "LOAD") || sample.Unit != (sample.Kind == "TEMPERATURE" ? "C" : "%")
            || (sample.Source == "core_temp_shmem" && !CoreTempTelemetry.ValidSensor(sample)) || (sample.Source == "amd_adl" && !AmdGpuTelemetry.ValidSensor(sample))
            || (sample.Source == "nvidia_nvml" && !NvidiaGpuTelemetry.ValidSensor(sample)) || (sample.Source == "intel_igcl" && !IntelGpuTelemetry.ValidSensor(sample)))
            return null;
        // A non-finite or out-of-range reading keeps the sensor but clears its Value: temperatures
        // must lie in -50..200 C and loads in 0..100 %.
        return sample.Value is {} v && (!double.IsFinite(v) || (sample.Kind == "TEMPERATURE" && v is < -50 or > 200) || (sample.Kind == "LOAD" && v is < 0 or > 100))
            ? sample with { Value = null }
            : sample;
    }

    public static JsonObject Project(IEnumerable<HardwareSensor> samples, double? cpuPercent, string? error = null)
    {
        var all = samples.ToArray();
        var valid = all.Select(Sanitize).OfType<HardwareSensor>().ToArray();
        // Sensors that share hardware, name and kind collapse into the first one with its value
        // cleared, and this holds even when they come from different sources.
        var deduplicated = valid.GroupBy(s => (s.Hardware, s.Name, s.Kind)).Select(g => g.Count() == 1 ? g.Single() : g.First() with { Value = null }).ToArray();
        List<HardwareSensor> limited = deduplicated.Length <= 64
            ? [.. deduplicated]
            : [];
        // Past 64 sensors, sources take turns in first-appearance order, one sensor per round. For
        // example, 70 sensors from one source and 3 from another keep 61 and 3.
        if (limited.Count == 0 && deduplicated.Length > 64)
        {
            var groups = deduplicated.GroupBy(s => s.Source).Select(g => new Queue<HardwareSensor>(g)).ToArray();
            while (limited.Count < 64 && groups.Any(q => q.Count > 0)) foreach (var q in groups) if (limited.Count == 64) break; else if (q.Count > 0) limited.Add(q.Dequeue());
        }
        var filtered = limited.ToArray();
        // Any dropped, trimmed or value-less sensor counts as sanitized, which turns a no-error
        // status into PARTIAL with SENSOR_VALUES_UNAVAILABLE.
        var sanitized = valid.Length != all.Length || deduplicated.Length > 64 || filtered.Any(s => s.Value is null);
        if (cpuPercent is { } c && (!double.IsFinite(c) || c is < 0 or > 100)) cpuPercent = null;
        // With an error, status is PARTIAL if any reading or CPU value survived and FAILED
        // otherwise, and the error is the only warning. Without sensors, status is PARTIAL even
        // when a CPU value is present.
        var node = new JsonObject { ["schemaVersion"] = 1, ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["status"] = error is not null ? filtered.Any(s => s.Value is not null) || cpuPercent is not null ? "PARTIAL" : "FAILED" : filtered.Length == 0 ? "PARTIAL" : sanitized ? "PARTIAL" : "SUCCESS",
            ["cpuPercent"] = cpuPercent, ["cpuSource"] = "windows_api", ["sampleWindowMs"] = 250,
            ["sensors"] = System.Text.Json.JsonSerializer.SerializeToNode(filtered, Contracts.WireJson.Options),
            ["warnings"] = new JsonArray((error is not null ? [error] : filtered.Length == 0 ? new[] { "SENSORS_UNAVAILABLE" } : sanitized ? new[] { "SENSOR_VALUES_UNAVAILABLE" } : Array.Empty<string>()).Select(s => (JsonNode)s).ToArray()) };
        return node;
    }

    /// <summary>
    /// Projects only the CPU value, with SENSORS_UNAVAILABLE as the error, so the result is PARTIAL
    /// when a CPU value exists and FAILED when it does not.
    /// </summary>
    public static WindowsInventoryFact Read()
    {
    var cpu = ReadPart("windows_api");
    return WindowsInventoryFact.Known("hardware.telemetry", Project([], cpu.Value["cpuPercent"]?.GetValue<double>(), "SENSORS_UNAVAILABLE"), "windows_collector");
    }

    public static WindowsInventoryFact ReadPart(string source)
    {
        if (source == "librehardwaremonitor") { var s = LocalSensorProvider.Read(); return Part(source, s.Sensors, null, s.Error, s.CollectedAt); }
        if (source == "amd_adl") { var read = AmdGpuTelemetry.Read(); return Part(source, read.Sensors, null, read.Error); }
        if (source == "nvidia_nvml") { var read = NvidiaGpuTelemetry.Read(); return Part(source, read.Sensors, null, read.Error); }
        if (source == "core_temp_shmem") { var read = CoreTempTelemetry.Read(); return Part(source, read.Sensors, null, read.Availability); }
        if (source == "intel_igcl") { var read = IntelGpuTelemetry.Read(); return Part(source, read.Sensors, null, read.CollectionError); }
        if (source != "windows_api") throw new ArgumentException("Unknown telemetry source.");
        double? cpu;
        try
        {
            // 0xffff asks for processors across all groups; a count of zero is reported as
            // NOT_SUPPORTED.
            var count = GetActiveProcessorCount(0xffff); if (count == 0) return Part(source, [], null, "NOT_SUPPORTED");
            cpu = ProcessorGroupCpu.Select(count, CpuPercent, ProcessorGroupCpu.Read);
        }
        catch { return Part(source, [], null, "COLLECTION_ERROR"); }
        // A null CPU value with no exception is also reported as COLLECTION_ERROR.
        return Part(source, [], cpu, cpu is null ? "COLLECTION_ERROR" : null);
    }

    private static double? CpuPercent()
    {
        if (!GetSystemTimes(out var i0, out var k0, out var u0)) return null;
        // The wait blocks the calling thread, and its length matches the sampleWindowMs that
        // Project reports.
        Thread.Sleep(250);
        return GetSystemTimes(out var i1, out var k1, out var u1) ? CpuPercent(i0, k0, u0, i1, k1, u1) : null;
    }

    public static WindowsInventoryFact Part(string source, IEnumerable<HardwareSensor> sensors, double? cpu, string? error, DateTimeOffset? collectedAt = null)
    {
        if (!Sources.Contains(source)) throw new ArgumentException("Unknown telemetry source.");
        // Project runs without the CPU value, so only the sensors shape its status; the CPU value
        // is written afterwards, and only for windows_api.
        var node = Project(sensors, null);
        // A provider's own read time replaces the projection time.
        if (collectedAt is { } time) node["collectedAt"] = time.ToString("O");
        if (source == "windows_api") node["cpuPercent"] = cpu;
        var values = node["sensors"]!.AsArray();
        // With data, SUCCESS needs no error, no null values and, for sensor sources, no sanitizing
        // by Project. Without data, librehardwaremonitor or core_temp_shmem reporting
        // SENSORS_UNAVAILABLE is NOT_CONFIGURED, PROVIDER_UNAVAILABLE or NOT_SUPPORTED is
        // UNSUPPORTED, and anything else is FAILED.
        var status = cpu is not null || values.Count > 0 ? error is null && !values.Any(s => s!["value"] is null) && (source == "windows_api" || node["status"]!.GetValue<string>() != "PARTIAL") ? "SUCCESS" : "PARTIAL"
            : source is "librehardwaremonitor" or "core_temp_shmem" && error == "SENSORS_UNAVAILABLE" ? "NOT_CONFIGURED" : error is "PROVIDER_UNAVAILABLE" or "NOT_SUPPORTED" ? "UNSUPPORTED" : "FAILED";
        var code = error ?? (status == "PARTIAL" ? "SENSOR_VALUES_UNAVAILABLE" : null);
        node["status"] = status; node["warnings"] = new JsonArray(code is null ? Array.Empty<JsonNode?>() : [JsonValue.Create(code)]);
        // collectedAt is cloned because a JsonNode can belong to only one parent.
        node["providers"] = new JsonArray(new JsonObject { ["source"] = source, ["status"] = status, ["errorCode"] = code, ["collectedAt"] = node["collectedAt"]!.DeepClone() });
        return WindowsInventoryFact.Known("hardware.telemetry", node, "windows_collector");
    }

    public static WindowsInventoryFact Merge(IReadOnlyList<WindowsInventoryFact> parts)
    {
        var sensors = new List<HardwareSensor>();
        var providers = new JsonArray();
        HashSet<string> warnings = [];
        double? cpu = null;
        // The number of slots is 4 for up to four parts, 5 for five parts and 6 otherwise. Slots
        // with no part get an unknown COLLECTION_ERROR fact, and parts beyond the sixth are
        // ignored.
        for (var i = 0; i < (parts.Count <= 4 ? 4 : parts.Count == 5 ? 5 : Sources.Length); i++)
        {
            var source = Sources[i]; var part = i < parts.Count ? parts[i] : WindowsInventoryFact.Unknown("hardware.telemetry", "windows_collector", "COLLECTION_ERROR");
            // A part without a JSON object still adds a providers entry, so every slot is
            // reported.
            if (part.Value is not JsonObject value) { warnings.Add(part.Reason ?? "COLLECTION_ERROR"); providers.Add(new JsonObject { ["source"] = source, ["status"] = part.Status == "UNSUPPORTED" ? "UNSUPPORTED" : "FAILED", ["errorCode"] = part.Reason ?? "COLLECTION_ERROR", ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O") }); continue; }
            if (source == "windows_api") cpu = value["cpuPercent"]?.GetValue<double>();
            // A sensor is kept only when its Source matches the slot's source, so each reading is
            // credited to the provider of that slot.
            if (value["sensors"] is JsonArray sensorNodes) foreach (var item in sensorNodes) if (System.Text.Json.JsonSerializer.Deserialize<HardwareSensor>(item!, Contracts.WireJson.Options) is { Source: var owner } valid && owner == source) sensors.Add(valid);
            if (value["providers"]?[0] is JsonObject provider) providers.Add(provider.DeepClone()); else providers.Add(new JsonObject { ["source"] = source, ["status"] = "FAILED", ["errorCode"] = "COLLECTION_ERROR", ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O") });
            if (value["warnings"] is JsonArray part_warnings) foreach (var warning in part_warnings) if (warning is not null) warnings.Add(warning.GetValue<string>());
        }
        // kept is true when a CPU value or at least one sensor reading survived the combined
        // projection.
        var node = Project(sensors, cpu); var kept = cpu is not null || node["sensors"]!.AsArray().Any(s => s!["value"] is not null);
        // A provider whose sensor count shrank in the combined projection, through sanitizing,
        // cross-source duplicates or the 64 cap, becomes PARTIAL and keeps any error code it
        // already had.
        foreach (var raw in providers.OfType<JsonObject>()) { var owner = raw["source"]!.GetValue<string>(); var raw_count = sensors.Count(s => s.Source == owner); var kept_count = node["sensors"]!.AsArray().Count(s => s!["source"]!.GetValue<string>() == owner); if (raw_count > kept_count) { raw["status"] = "PARTIAL"; raw["errorCode"] ??= "SENSOR_VALUES_UNAVAILABLE"; warnings.Add("SENSOR_VALUES_UNAVAILABLE"); } }
        var any_unreliable = providers.Any(p => p!["status"]!.GetValue<string>() is "FAILED" or "PARTIAL" or "NOT_CONFIGURED");
        // Without kept data, the result is PARTIAL if sensors exist but none has a value, and
        // FAILED if there are no sensors.
        node["status"] = kept ? any_unreliable || node["status"]!.GetValue<string>() != "SUCCESS" ? "PARTIAL" : "SUCCESS" : sensors.Count > 0 ? "PARTIAL" : "FAILED";
        foreach (var warning in node["warnings"]!.AsArray()) warnings.Add(warning!.GetValue<string>());
        node["providers"] = providers;
        node["warnings"] = new JsonArray(warnings.Take(8).Select(c => (JsonNode)JsonValue.Create(c)!).ToArray());
        // When data was kept, warnings are rebuilt with the error codes of non-UNSUPPORTED
        // providers first, then the remaining warnings minus PROVIDER_UNAVAILABLE and
        // NOT_SUPPORTED. The list is deduplicated and capped at eight again.
        if (kept) node["warnings"] = new JsonArray(providers.OfType<JsonObject>().Where(p => p["status"]!.GetValue<string>() != "UNSUPPORTED").Select(p => p["errorCode"]?.GetValue<string>()).OfType<string>().Concat(node["warnings"]!.AsArray().Select(w => w!.GetValue<string>()).Where(w => w is not ("PROVIDER_UNAVAILABLE" or "NOT_SUPPORTED"))).Distinct().Take(8).Select(w => (JsonNode)JsonValue.Create(w)!).ToArray());
        return WindowsInventoryFact.Known("hardware.telemetry", node, "windows_collector");
    }
}

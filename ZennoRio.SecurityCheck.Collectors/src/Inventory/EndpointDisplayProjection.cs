/*
 * Turns loosely typed JSON inventory and telemetry snapshots into display values. Anything
 * missing, of the wrong JSON type, out of range or ambiguous becomes null instead of being
 * guessed. Text, Number, Flag, Percent and Timestamp are the shared validators behind every entry
 * point. Inventory reads keyed facts and the advancedHardware and hardwareTelemetry extensions,
 * and reuses Meters on a cloned telemetry object whose volumes come from the facts. Meters and
 * Inventory return null when anything throws, so callers must handle a null result.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public static class EndpointDisplayProjection
{
    /// <summary>
    /// Only a JSON string of 1 to max characters with no control characters passes. Numbers,
    /// booleans, and empty or overlong text give null.
    /// </summary>
    public static string? Text(JsonNode? n, int max = 100)
    {
        return n is JsonValue v && v.TryGetValue<string>(out var value) && value.Length > 0 && value.Length <= max && !value.Any(char.IsControl) ? value : null;
    }
    private static double? Number(JsonNode? node)
    {
        if (node is not JsonValue jsonValue)
        {
            return null;
        }
        // Tries double, then long, then int. A JSON string such as "42" is not converted, and a
        // non-finite result also gives null.
        double? value = jsonValue.TryGetValue<double>(out var v) ? v : jsonValue.TryGetValue<long>(out var l) ? l : jsonValue.TryGetValue<int>(out var i) ? i : null;
        if (value is not { } n || !double.IsFinite(n))
        {
            return null;
        }
        return n;
    }
    private static bool? Flag(JsonNode? node) => node is JsonValue jsonValue && jsonValue.TryGetValue<bool>(out var v) ? v : default(bool?);
    private static double? Percent(JsonNode? node)
    {
        var value = Number(node);
        // Both bounds are inclusive, so 0 and 100 pass, while -1 and 100.5 give null.
        return value is >= 0 and <= 100 ? value : null;
    }
    private static DateTimeOffset? Timestamp(JsonNode? node) => DateTimeOffset.TryParse(Text(node), out var v) ? v : default(DateTimeOffset?);
    private static string? Gigabytes(JsonNode? node)
    {
        var value = Number(node);
        // Divides by 1024 three times and shows at most one decimal, using the current culture:
        // 17716740096 bytes is 16.5 GB. Zero or negative sizes give null.
        return value is > 0 ? $"{value.Value / 1024 / 1024 / 1024:0.#} GB" : null;
    }
    public static DisplayVolume[] Volumes(JsonObject? data, bool light = false)
    {
        var input = (data?["volumes"] as JsonArray)?.OfType<JsonObject>() ?? [];
        // Drives reported more than once are dropped entirely rather than choosing one, and at
        // most 26 drives are kept.
        return [.. input.Where(v =>
        {
            var d = Text(v["drive"], 4);
            // Accepts only an uppercase drive letter followed by a colon and a backslash, such as
            // C:\.
            return d is not null && System.Text.RegularExpressions.Regex.IsMatch(d, @"^[A-Z]:\\$");
        }).GroupBy(v => Text(v["drive"], 4)).Where(g => g.Count() == 1).Take(26).Select(g =>
        {
            JsonObject v = g.Single();
            var capacity = Number(v[light ? "callerCapacityBytes" : "capacityBytes"]);
            var free = Number(v[light ? "callerFreeBytes" : "freeBytes"]);
            // Sizes count as observed only when capacity is positive and within the long range,
            // and free space lies between 0 and capacity. Otherwise size, free space and ratio are
            // null, but the drive is still listed.
            var observed = capacity is > 0 and <= 9223372036854775807D && free >= 0 && free <= capacity;
            var drive = Text(v["drive"], 4);
            // For example, capacity 500 and free 125 give 100 * 375 / 500 = 75.
            var usedRatio = observed && capacity is > 0 && free is not null && capacity is not null ? (100D * (capacity.Value - free.Value) / capacity.Value) : default(double?);
            return new DisplayVolume(drive, observed ? ((long)capacity!.Value) : default(long?), observed ? ((long)free!.Value) : default(long?), usedRatio, "windows_api");
        })];
    }
    public static EndpointMeters? Meters(JsonObject? data, bool light = false)
    {
        try { return BuildMeters(data, light); } catch { return null; }
    }
    private static EndpointMeters? BuildMeters(JsonObject? data, bool light)
    {
        // Without a parseable collectedAt no meters are returned, even if readings exist.
        if (data?["collectedAt"] is not { } source || Timestamp(source) is not { } parsed) return null;
        var collectedAt = parsed;
        var memory = data["memory"];
        var total = Number(memory?["totalBytes"]);
        var available = Number(memory?["availableBytes"]);
        // Uses the same used-percentage rule: total 16 and available 4 give 75, and available
        // above total gives null.
        var ram = total is > 0 and var sizedTotal && available is >= 0 && available <= sizedTotal ? 100 * (sizedTotal - available!) / sizedTotal : default(double?);
        var volumes = data["volumes"] as JsonArray;
        // Prefers a volume flagged as the system volume and falls back to C:\. Unlike Volumes, a
        // repeated drive is not rejected; the first match wins.
        var systemVolume = volumes?.OfType<JsonObject>().FirstOrDefault(v => v["isSystemVolume"]?.ToString() == "true") ?? volumes?.OfType<JsonObject>().FirstOrDefault(v => Text(v["drive"], 100) == "C:\\");
        var diskCapacity = Number(systemVolume?[light ? "callerCapacityBytes" : "capacityBytes"]);
        var diskFree = Number(systemVolume?[light ? "callerFreeBytes" : "freeBytes"]);
        var disk = diskCapacity is > 0 and var sizedDiskCapacity && diskFree is >= 0 && diskFree <= sizedDiskCapacity ? 100 * (sizedDiskCapacity - diskFree!) / sizedDiskCapacity : default(double?);
        // Light payloads keep sensors and providers under sensorTelemetry, while full payloads
        // keep them at the top level.
        var sensorSource = light ? data["sensorTelemetry"] : data;
        var sensors = sensorSource?["sensors"] as JsonArray;
        var temperatureSource = light ? data["sensorTelemetry"] : data;
        // Matching CPU Celsius readings are sorted hottest first, with ties broken by the newer
        // timestamp. Only the first one is reported.
        var temperatures = sensors?.OfType<JsonObject>().Where(s => Text(s["kind"], 100) == "TEMPERATURE" && Text(s["unit"], 100) == "C" && IsCpuSensor(s)).Select(s => (Value: Number(s["value"]), CollectedAt: temperatureTimestampOnly(s))).Where(t => t.Value is not null).OrderByDescending(t => t.Value).ThenByDescending(t => t.CollectedAt).ToArray() ?? [];

        DateTimeOffset? temperatureTimestampOnly(JsonObject sensor)
        {
            // Without a providers array, the source's own collectedAt is used. If that is missing,
            // the snapshot time is used outside light mode and null in light mode.
            if ((temperatureSource?["providers"] as JsonArray) is not { } providers) return Timestamp(temperatureSource?["collectedAt"]) is { } fallback ? fallback : (light ? default(DateTimeOffset?) : collectedAt);
            var matching = providers.OfType<JsonObject>().Where(p => Text(p["source"]) == Text(sensor["source"]) && Text(p["status"]) is "SUCCESS" or "PARTIAL").ToArray();
            // A provider matches on equal source text with status SUCCESS or PARTIAL. The time is
            // kept only for exactly one match that is not later than now.
            return matching.Length == 1 && Timestamp(matching[0]["collectedAt"]) is { } timestamp && timestamp <= DateTimeOffset.UtcNow ? timestamp : default(DateTimeOffset?);
        }
        // With no readings this is the default tuple, so both the temperature and its time are
        // null.
        var temperatureSample = temperatures.FirstOrDefault();
        return new EndpointMeters(collectedAt, Percent(data["cpuPercent"]), ram, disk, temperatureSample.Value, Text(systemVolume?["drive"], 4), temperatureSample.CollectedAt);
    }
    private static bool IsCpuSensor(JsonObject sensor)
    {
        var hardware = Text(sensor["hardware"], 160);
        var name = Text(sensor["name"], 160);
        // A CPU prefix on hardware or name, in any case, is enough. Otherwise a
        // librehardwaremonitor sensor qualifies through its AMD or Intel CPU hardware path.
        if (hardware?.StartsWith("CPU", StringComparison.OrdinalIgnoreCase) == true || name?.StartsWith("CPU", StringComparison.OrdinalIgnoreCase) == true) return true;
        return Text(sensor["source"], 100) == "librehardwaremonitor" && (hardware?.Contains("[/amdcpu/", StringComparison.Ordinal) == true || hardware?.Contains("[/intelcpu/", StringComparison.Ordinal) == true);
    }
    public static EndpointPresentation Inventory(JsonObject inventory)
    {
        try
        {
            return Presentation(inventory);
        }
        catch
        {
            // Failures surface as null despite the non-nullable return type.
            return null!;
        }
    }
    private static EndpointPresentation Presentation(JsonObject inventory)
    {
        DateTimeOffset collectedAt;
        if (inventory is null || (inventory["collectedAt"] is not { } source || Timestamp(source) is not { } date))
        {
            return null!;
        }
        collectedAt = date;
        // Facts are keyed with ordinal comparison. Facts without a valid key, and every fact whose
        // key appears twice, are discarded, so ambiguous facts read as absent.
        var facts = (inventory["facts"] as JsonArray)?.OfType<JsonObject>().GroupBy(f => Text(f["key"]), StringComparer.Ordinal).Where(g => g.Key is not null && g.Count() == 1).ToDictionary(g => g.Key!, g => g.Single(), StringComparer.Ordinal) ?? [];
        var rows = new List<DisplayFact>();
        void Add(string label, string key, string? value = null) => rows.Add(new(label, value ?? Text(Value(key)), Source(key)));
        Add("Procesor", "hardware.cpuModel");
        var cores = Number(Value("hardware.physicalCores"));
        var threads = Number(Value("hardware.logicalProcessors"));
        // Both counts must be positive; 8 and 16 render as "8 / 16".
        rows.Add(new("Jezgra / procesori", cores is > 0 && threads is > 0 ? $"{cores:0} / {threads:0}" : null, Source("hardware.physicalCores")));
        Add("RAM memorija", "hardware.totalRamBytes", Gigabytes(Value("hardware.totalRamBytes")));
        var advanced = inventory["extensions"]?["advancedHardware"];
        var modules = (advanced?["memoryModules"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? [];
        // SingleOrDefault throws when two sections share a name, and Inventory then returns null
        // for the whole presentation.
        var memoryModuleSection = (advanced?["sections"] as JsonArray)?.OfType<JsonObject>().SingleOrDefault(s => Text(s["name"], 100) == "MEMORY_MODULES");
        var memoryArraySection = (advanced?["sections"] as JsonArray)?.OfType<JsonObject>().SingleOrDefault(s => Text(s["name"], 100) == "MEMORY_ARRAYS");
        var arrays = (advanced?["memoryArrays"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? [];
        var deviceCounts = arrays.Select(a => Number(a["reportedMemoryDevices"])).ToArray();
        // Shown only when both sections succeeded and every array reports 1 to 64 devices. For
        // example, two modules and arrays reporting 2 and 2 give "2 / 4".
        rows.Add(new("RAM moduli / prijavljeni slotovi", Text(memoryModuleSection?["status"], 100) == "SUCCESS" && Text(memoryArraySection?["status"], 100) == "SUCCESS" && deviceCounts.Length > 0 && deviceCounts.All(n => n is > 0 and <= 64) ? $"{modules.Length} / {deviceCounts.Sum()!.Value:0}" : null, "wmi"));
        var motherboard = (advanced?["motherboards"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
        // The joined string is passed back through Text through the implicit string-to-JsonNode
        // conversion. A missing manufacturer and model, or more than 160 characters, gives null.
        rows.Add(new("Matična ploča", Text(string.Join(" ", new[] { Text(motherboard?["manufacturer"]), Text(motherboard?["model"]) }.OfType<string>()), 160), "wmi"));
        var disks = (Value("hardware.physicalDisks") as JsonArray)?.OfType<JsonObject>().ToArray() ?? [];
        var systemDisks = disks.Where(d => Flag(d["isSystemDisk"]) == true).ToArray();
        // A unique system disk wins, then a lone disk. Otherwise both disk rows stay empty.
        var observedDisk = systemDisks.Length == 1 ? systemDisks[0] : (disks.Length == 1 ? disks[0] : null);
        rows.Add(new("Disk", Text(observedDisk?["name"], 100), Source("hardware.physicalDisks")));
        rows.Add(new("Tip diska", Text(observedDisk?["busType"], 100) == "NVME" ? "NVMe" : Text(observedDisk?["mediaType"], 100), Text(observedDisk?["mediaSource"], 48)));
        Add("Windows", "os.edition");
        var build = Text(Value("os.buildNumber"), 100);
        if (build is not null) rows.Add(new("Build", build, Source("os.buildNumber")));
        var telemetry = inventory["extensions"]?["hardwareTelemetry"];
        var av = (Value("security.antivirusProducts") as JsonArray)?.OfType<JsonObject>().Select(p => Text(p["name"], 80)).OfType<string>().Distinct(StringComparer.Ordinal).Take(2).ToArray() ?? [];
        // Cloning leaves the inventory untouched and lets the volume array be attached under the
        // clone as a copy.
        var hardwareEnvelope = telemetry?.DeepClone() as JsonObject;
        if (hardwareEnvelope is not null)
        {
            hardwareEnvelope["volumes"] = Value("hardware.volumes")?.DeepClone();
        }
        // Meters runs in full mode here, so sensors, providers and a collectedAt must sit at the
        // top of the telemetry object.
        var sensorMeters = Meters(hardwareEnvelope);
        var total = Number(Value("hardware.totalRamBytes"));
        var available = Number(Value("hardware.availableRamBytes"));
        if (sensorMeters is not null)
        {
            // RAM use from the inventory facts replaces the telemetry figure. When there are no
            // meters at all, none are created.
            sensorMeters = sensorMeters with { Ram = total is > 0 and var total1 && available is >= 0 && available <= total ? 100 * (total1 - available!) / total1 : default(double?) };
        }
        var gpus = (inventory["extensions"]?["advancedHardware"]?["graphics"] as JsonArray)?.OfType<JsonObject>().Select(g => Text(g["name"])).OfType<string>().Distinct(StringComparer.Ordinal).Take(4).ToArray() ?? [];
        rows.Add(new("Grafička kartica", gpus.Length is not 0 ? string.Join(", ", gpus) : null, "wmi"));
        string? primary = Text(Value("network.primaryAdapterId"), 100);
        var adapters = (Value("network.adapters") as JsonArray)?.OfType<JsonObject>().Where(IsPrimaryAdapter).ToArray() ?? [];
        string? ip = null;
        // The primary adapter fact must be OBSERVED, not PARTIAL. Exactly one adapter must carry
        // that id, and it must list a single gateway that parses as an IP address.
        if (primary is not null && facts.TryGetValue("network.primaryAdapterId", out var primaryFact) && Text(primaryFact["status"], 100) == "OBSERVED" && adapters.Length == 1 && adapters[0]["gateways"] is JsonArray gateways && gateways.Count == 1)
        {
            var gateway = Text(gateways[0], 45);
            if (IPAddress.TryParse(gateway, out _)) ip = gateway;
        }
        rows.Add(new("Mrežni prolaz", ip, Source("network.adapters")));
        return new(collectedAt, [.. rows.Take(12)], av.Length is not 0 ? string.Join(", ", av) : null, Flag(Value("security.antivirusEnabled")), Flag(Value("security.antivirusRealtime")), Flag(Value("security.pendingRestart")), sensorMeters);

        // Value returns only facts marked OBSERVED or PARTIAL, while Source returns the source
        // whatever the status.
        JsonNode? Value(string key) => facts.TryGetValue(key, out var f) && Text(f["status"], 100) is "OBSERVED" or "PARTIAL" ? f["value"] : null;
        string? Source(string key) => facts.TryGetValue(key, out var f) ? Text(f["source"], 48) : null;
        bool IsPrimaryAdapter(JsonObject a) => Text(a["id"], 100) == primary;
    }
    public static DisplayDevice[] Devices(JsonArray? rows)
    {
        // Entries without a parseable IP are skipped, and the first entry for each of up to 12
        // addresses is kept. The name falls back from hostname to the mDNS name, the Windows
        // network name and then the friendly name.
        return rows is null ? [] : [.. rows.OfType<JsonObject>().Where(d => IPAddress.TryParse(Text(d["ip"], 45), out _)).GroupBy(d => Text(d["ip"], 45)).Take(12).Select(g => g.First()).Select(d => new DisplayDevice(Text(d["ip"], 45), Text(d["hostname"], 80) ?? Text(d["mdnsHostname"], 80) ?? Text(d["windowsNetworkName"], 63) ?? Text(d["friendlyName"], 80), Text(d["mac"], 17)))];
    }
}

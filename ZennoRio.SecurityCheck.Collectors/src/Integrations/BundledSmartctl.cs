/*
 * Runs the bundled smartctl tool once per physical disk under the SYSTEM account, caches the SMART
 * JSON rows in a snapshot file, and reads that snapshot back for callers. Produce checks the
 * account and directory security and skips work while the cache is under 30 minutes old. It then
 * hashes the drive database, lists disk indexes through WMI, collects one row per disk, validates
 * the snapshot and writes it through a temporary file. ReadSnapshot and Read apply the same
 * security, size and ValidationFailure checks on the way back. The scanner flag chooses which of
 * two directories holds the cache.
 */
namespace ZennoRio.SecurityCheck.Collectors.Integrations;

using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>Fixed-filename SMART cache snapshot.</summary>
public sealed record BundledSmartSnapshot(int SchemaVersion, string Hostname, DateTimeOffset CollectedAt, JsonObject[] Results);

/// <summary>Built-in read-only smartctl adapter producing SMART JSON.</summary>
public static class BundledSmartctl
{
    /// <summary>
    /// Tool passes ExecutableHash as the expected executable hash, and Produce compares
    /// DriveDatabaseHash against the lowercase hex SHA-256 of drivedb.h.
    /// </summary>
    public const string ExecutableHash = "b5db94e5082c042be44994b7a4fa8f7b5c8e713b2ab1c9a560d8f7a7995ea27d";
    public const string DriveDatabaseHash = "dd39c6a520d38895da61923fe26fe7c9c5eb3f42325f2e4477a06ed7a61966d0";

    /// <summary>
    /// Copies CollectorPipe.Options but rejects unknown JSON members, so a snapshot with extra
    /// properties fails to deserialize and ReadSnapshot returns null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(CollectorPipe.Options)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// ValidationFailure checks that data holds exactly these keys: the count must match and every
    /// key must be in the list, so none can be missing or extra.
    /// </summary>
    private static readonly string[] Fields =
    [
        "kind", "diskNumber", "model", "serial", "firmware", "capacityBytes", "healthStatus", "temperatureC",
        "powerOnHours", "powerCycles", "wearPercent", "availableSparePercent", "criticalWarning", "unsafeShutdowns",
        "mediaErrors", "errorLogEntries", "reallocatedSectors", "pendingSectors", "uncorrectableSectors", "source", "status"
    ];
    /// <summary>
    /// The cache file and its temporary file both live in this directory.
    /// </summary>
    private static string Dir(bool scanner) => scanner
        ? ScannerSensorRuntime.DirectoryPath
        : PrivilegedEndpointInventory.DirectoryPath;
    private static string Path(bool scanner) => System.IO.Path.Combine(Dir(scanner), "smartctl.json");
    /// <summary>
    /// The disk number becomes the id suffix, so disk 3 gives "builtin-smartctl-3", and
    /// ValidationFailure later requires that pairing.
    /// </summary>
    public static IntegrationTool Tool(int disk) => new()
    {
        Id = "builtin-smartctl-" + disk,
        Provider = "SMARTCTL",
        DiskNumber = disk,
        Executable = System.IO.Path.Combine(AppContext.BaseDirectory, "Tools", "Smartctl", "smartctl.exe"),
        Sha256 = ExecutableHash
    };

    public static bool Valid(BundledSmartSnapshot s, DateTimeOffset now, string hostname)
        => ValidationFailure(s, now, hostname) is null;

    /// <summary>
    /// Returns null when valid, otherwise the code of the first failed rule. Any other exception,
    /// such as a missing required key or a value of the wrong JSON type, maps to
    /// SMART_CACHE_FIELD_TYPE.
    /// </summary>
    public static string? ValidationFailure(BundledSmartSnapshot s, DateTimeOffset now, string hostname)
    {
        try
        {
            // Snapshot-level rules: schema 1, same host, not in the future, at most 65 minutes
            // old, and 1 to 8 rows. For example, data collected at 10:00 fails at 11:06.
            if (s.SchemaVersion != 1 || s.Hostname != hostname || s.CollectedAt > now ||
                now - s.CollectedAt > TimeSpan.FromMinutes(65) || s.Results is not { Length: >= 1 and <= 8 })
                throw new InvalidDataException("CACHE_IDENTITY_OR_AGE_INVALID");
            // Rejects two rows that share an id.
            var ids = new HashSet<string>();
            foreach (var result in s.Results)
            {
                // A row may carry only these six keys. A missing id, status or provider still
                // fails below.
                if (result is null || result.Any(p => !new[]{"id","provider","collectedAt","status","errorCode","data"}.Contains(p.Key)))
                    throw new InvalidDataException("CACHE_FIELDS_INVALID");
                string id = result["id"]!.GetValue<string>();
                string status = result["status"]!.GetValue<string>();
                // The id must be the bare "builtin-smartctl" placeholder or have a suffix that
                // parses to 0–255. Rows with data are pinned to the exact canonical id further
                // down.
                if (id != "builtin-smartctl" && (!id.StartsWith("builtin-smartctl-", StringComparison.Ordinal)
                        || !int.TryParse(id["builtin-smartctl-".Length..], out int suffix) || suffix is < 0 or > 255)
                    || !ids.Add(id) || result["provider"]!.GetValue<string>() != "SMARTCTL"
                    || status is not ("SUCCESS" or "PARTIAL" or "FAILED" or "UNSUPPORTED"))
                    throw new InvalidDataException("CACHE_DISK_IDENTITY_INVALID");
                // The row time must not be after the snapshot time and at most 45 seconds before
                // it. A row at 10:00:00 in a snapshot stamped 10:00:50 fails.
                if (!DateTimeOffset.TryParse(result["collectedAt"]?.GetValue<string>(), out var row) || row > s.CollectedAt ||
                    s.CollectedAt - row > TimeSpan.FromSeconds(45))
                    throw new InvalidDataException("CACHE_TIMESTAMP_INVALID");
                // A null or missing errorCode is allowed. Any other value must come from the fixed
                // list.
                var error = result["errorCode"]?.GetValue<string>();
                if (error is not null && !(new[]{"CONFIG_INVALID","TOOL_UNAVAILABLE","TOOL_IDENTITY_MISMATCH","TIMEOUT","RESPONSE_LIMIT",
                    "PERMISSION_REQUIRED","TOOL_FAILED","DEVICE_IDENTITY_MISMATCH","RESPONSE_INVALID","PROVIDER_UNAVAILABLE",
                    "COLLECTION_ERROR","CANCELLED","DATA_STALE","TOOL_PERMISSION_UNSAFE"}.Contains(error)))
                    throw new InvalidDataException("CACHE_ERROR_CODE_INVALID");
                if (result["data"] is null)
                {
                    // Rows without data may only be FAILED or UNSUPPORTED.
                    if (result["status"]!.GetValue<string>() is "SUCCESS" or "PARTIAL") throw new InvalidDataException("CACHE_OUTCOME_INVALID");
                    continue;
                }
                if (result["data"] is not JsonObject data || data.Count != Fields.Length ||
                    data.Any(p => !Fields.Contains(p.Key)) || data["kind"]?.GetValue<string>() != "STORAGE_SMART" ||
                    data["source"]?.GetValue<string>() != "smartctl_json")
                    throw new InvalidDataException("CACHE_PROJECTION_INVALID");
                // PARTIAL may carry an error code, but SUCCESS may not.
                if (result["status"]!.GetValue<string>() == "SUCCESS" && error is not null) throw new InvalidDataException("CACHE_SUCCESS_CONFLICT");
                int disk = data["diskNumber"]!.GetValue<int>();
                // Ties the row to its disk. A diskNumber of 2 requires id "builtin-smartctl-2" and
                // the same status inside and outside data, so the bare placeholder id can never
                // carry data.
                if (disk is < 0 or > 255 || result["id"]!.GetValue<string>() != "builtin-smartctl-" + disk ||
                    data["status"]?.GetValue<string>() != result["status"]!.GetValue<string>())
                    throw new InvalidDataException("CACHE_DISK_BINDING_INVALID");
                foreach (var value in data)
                {
                    // Any field may be null.
                    if (value.Value is null) continue;
                    // Text fields are capped at 160 characters, may hold no control characters and
                    // no "password:"-style pairs. healthStatus must be HEALTHY or UNHEALTHY.
                    if (value.Key is "kind" or "source" or "status" or "serial" or "model" or "firmware" or "healthStatus")
                    {
                        string text = value.Value.GetValue<string>();
                        if (text.Length > 160 || text.Any(char.IsControl) || Regex.IsMatch(text, @"(?:password|token|secret|cookie|api.?key)\s*[:=]", RegexOptions.IgnoreCase))
                            throw new InvalidDataException("CACHE_TEXT_INVALID");
                        if (value.Key == "healthStatus" && text is not ("HEALTHY" or "UNHEALTHY")) throw new InvalidDataException("CACHE_HEALTH_INVALID");
                    }
                    else if (value.Value is not JsonValue jsonValue || !jsonValue.TryGetValue<string>(out string? wide)
                        || !new[]{"powerOnHours","powerCycles","unsafeShutdowns","mediaErrors","errorLogEntries",
                        "reallocatedSectors","pendingSectors","uncorrectableSectors"}.Contains(value.Key)
                        || !Regex.IsMatch(wide, @"^(0|[1-9][0-9]{0,38})$"))
                    {
                        // Only the eight counters may be strings, and only as digit strings of 1
                        // to 39 digits without leading zeros. For example, powerOnHours "12345"
                        // skips this block, while "007" or a string temperatureC lands here and
                        // fails the Number check. Numbers must be finite and non-negative integers
                        // no larger than 9007199254740991. temperatureC is the exception: it may
                        // be fractional or negative and must lie within -50 to 200. wearPercent
                        // and criticalWarning stop at 255, and availableSparePercent stops at 100.
                        if (value.Value.GetValueKind() != JsonValueKind.Number ||
                            !double.TryParse(value.Value.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number) ||
                            !double.IsFinite(number) ||
                            number < 0 && value.Key != "temperatureC" ||
                            value.Key == "temperatureC" && number is < -50 or > 200 ||
                            value.Key != "temperatureC" && (number != Math.Truncate(number) || number > 9007199254740991) ||
                            value.Key is "wearPercent" or "criticalWarning" && number > 255 ||
                            value.Key == "availableSparePercent" && number > 100)
                            throw new InvalidDataException("CACHE_NUMERIC_INVALID");
                    }
                }
            }
            return null;
        }
        catch (InvalidDataException exception) { return exception.Message; }
        catch { return "SMART_CACHE_FIELD_TYPE"; }
    }

    /// <summary>
    /// Both the cache directory and its parent must pass PrivilegedEndpointInventory.Secure.
    /// </summary>
    private static bool Private(bool scanner)
        => PrivilegedEndpointInventory.Secure(new DirectoryInfo(System.IO.Path.GetDirectoryName(Dir(scanner))!))
            && PrivilegedEndpointInventory.Secure(new DirectoryInfo(Dir(scanner)));

    /// <summary>
    /// Returns null in these cases: an insecure directory or file, a size outside 2–32768 bytes, a
    /// missing file (FileInfo.Length throws), a deserialization error, or contents that fail
    /// validation against the current UTC time and machine name.
    /// </summary>
    public static BundledSmartSnapshot? ReadSnapshot(bool scanner)
    {
        try
        {
            var info = new FileInfo(Path(scanner));
            if (!Private(scanner) || !PrivilegedEndpointInventory.Secure(info) || info.Length < 2 || info.Length > 32768) return null;
            using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            var result = JsonSerializer.Deserialize<BundledSmartSnapshot>(stream, Options);
            return result is not null && Valid(result, DateTimeOffset.UtcNow, Environment.MachineName) ? result : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// In scanner mode, a missing or invalid snapshot triggers ScannerSensorRuntime.Read(true) and
    /// one more read. Otherwise a single FAILED/TOOL_UNAVAILABLE row is returned.
    /// </summary>
    public static JsonObject[] Read(bool scanner)
    {
        BundledSmartSnapshot? snapshot = ReadSnapshot(scanner);
        if (snapshot is null && scanner) { ScannerSensorRuntime.Read(true); snapshot = ReadSnapshot(true); }
        return snapshot?.Results ?? [LocalIntegrationInventory.Unavailable("builtin-smartctl","SMARTCTL","FAILED","TOOL_UNAVAILABLE")];
    }

    public static async Task Produce(bool scanner, CancellationToken ct)
    {
        using WindowsIdentity current = WindowsIdentity.GetCurrent();
        // Callers that are not SYSTEM, or that find the directories insecure, return without
        // writing anything.
        if (!current.IsSystem || !Private(scanner)) return;
        BundledSmartSnapshot? previous = ReadSnapshot(scanner);
        // Leaves a valid cache younger than 30 minutes in place. The 65-minute validity window
        // leaves room for the next refresh.
        if (previous is not null && DateTimeOffset.UtcNow - previous.CollectedAt < TimeSpan.FromMinutes(30)) return;
        var results = new List<JsonObject>();
        try
        {
            // The disk-0 tool is used only to find the tool directory, where drivedb.h sits next
            // to smartctl.exe, and to validate service paths.
            var probe = Tool(0);
            string dbPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(probe.Executable)!, "drivedb.h");
            // The lock stays held while hashing and collecting and is released before the cache is
            // written.
            using (new ReviewedFileLock(dbPath))
            {
            using var dbStream = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A hash mismatch throws, and the outer catch turns it into one TOOL_UNAVAILABLE row.
            if (Convert.ToHexString(await SHA256.HashDataAsync(dbStream, ct)).ToLowerInvariant() != DriveDatabaseHash) throw new InvalidDataException();
            LocalIntegrationInventory.ValidateServicePaths(probe, true);
            using var wmi = new ManagementObjectSearcher(@"root\cimv2", "SELECT Index FROM Win32_DiskDrive");
            wmi.Options.Timeout = TimeSpan.FromSeconds(3);
            using ManagementObjectCollection disks = wmi.Get();
            // The sorted set removes duplicate indexes and orders rows by ascending disk number.
            var indexes = new SortedSet<int>();
            foreach (ManagementObject disk in disks)
            {
                using (disk)
                {
                    long? number = WindowsInventorySource.Number(disk["Index"]);
                    // A null index fails the comparison and is skipped, as is any index above 255.
                    if (number <= 255) indexes.Add((int)number.Value);
                }
                // More than 8 disks aborts the whole collection, which matches the 8-row limit in
                // ValidationFailure.
                if (indexes.Count > 8) throw new InvalidDataException();
            }
            foreach (int disk in indexes)
            {
                // Each disk gets its own 3-second limit, linked to the caller's token.
                ct.ThrowIfCancellationRequested(); using var time = CancellationTokenSource.CreateLinkedTokenSource(ct);
                time.CancelAfter(TimeSpan.FromSeconds(3));
                // Only the first result row is kept. It is deep-cloned because a JsonNode can
                // belong to only one parent. On timeout, the catch rethrows if the caller
                // cancelled, and otherwise records a TIMEOUT row for that disk.
                try { results.Add((JsonObject)(await new ToolIntegrationCollector(new ReadOnlyIntegrationToolRunner(null)).Collect([Tool(disk)], Environment.MachineName, time.Token))["results"]![0]!.DeepClone()); }
                catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); results.Add(LocalIntegrationInventory.Unavailable(Tool(disk).Id,"SMARTCTL","FAILED","TIMEOUT")); }
            }
            }
        }
        catch (OperationCanceledException) { throw; } catch { results.Clear(); results.Add(LocalIntegrationInventory.Unavailable("builtin-smartctl","SMARTCTL","FAILED","TOOL_UNAVAILABLE")); }
        // Caller cancellation has already propagated without writing. Any other failure replaced
        // partial rows with one placeholder. If no disks were found, an UNSUPPORTED row is
        // recorded here.
        if (results.Count == 0) results.Add(LocalIntegrationInventory.Unavailable("builtin-smartctl","SMARTCTL","UNSUPPORTED","PROVIDER_UNAVAILABLE"));
        var cache = new BundledSmartSnapshot(1, Environment.MachineName, DateTimeOffset.UtcNow, [.. results]);
        // A snapshot that fails its own validation is never written, so the previous cache stays.
        if (!Valid(cache, DateTimeOffset.UtcNow, Environment.MachineName)) return;
        string next = System.IO.Path.Combine(Dir(scanner), "smartctl.next");
        // Refuses to write over a temporary file or cache file that fails the security check.
        if (File.Exists(next) && !PrivilegedEndpointInventory.Secure(new FileInfo(next)) || File.Exists(Path(scanner)) && !PrivilegedEndpointInventory.Secure(new FileInfo(Path(scanner)))) return;
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(cache, Options);
        // Keeps the file within the 32768-byte limit that ReadSnapshot enforces.
        if (payload.Length > 32768) return;
        // The payload is written and flushed to disk in smartctl.next first, then moved over
        // smartctl.json, instead of writing the cache file in place.
        using (var stream = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None))
        { await stream.WriteAsync(payload, ct); stream.Flush(true); }
        File.Move(next, Path(scanner), true);
    }
}

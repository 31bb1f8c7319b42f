/*
 * Collects an extended hardware inventory on Windows and returns it as one "hardware.advanced"
 * fact. Installed RAM comes from a kernel32 call, and memory modules, memory arrays, motherboards,
 * video controllers and physical disks come from WMI queries. Each query goes through Rows, which
 * caps rows and time and gives a section status of SUCCESS, PARTIAL, UNSUPPORTED or FAILED. Disk
 * rows pass through StorageHealth, which adds reliability counters and, when the disk matches
 * exactly one drive index, values from NvmeHealth.Read. Helpers turn missing, malformed or
 * out-of-range values into null instead of throwing.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
namespace ZennoRio.SecurityCheck.Collectors.Inventory;
public static class AdvancedHardwareInventory
{
    /// <summary>
    /// WMI namespace for MSFT_PhysicalDisk; if the host lacks it before any row is read, Rows
    /// reports the disk section as UNSUPPORTED.
    /// </summary>
    private const string Storage = "root\\Microsoft\\Windows\\Storage";
    /// <summary>
    /// Returns the installed memory size in kilobytes; Read multiplies it by 1024.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetPhysicallyInstalledSystemMemory(out ulong kilobytes);
    /// <summary>
    /// Null for unparseable, zero, negative or too-large input; otherwise kilobytes times 1024,
    /// e.g. 16777216 gives 17179869184.
    /// </summary>
    public static long? KilobytesToBytes(object value)
    {
        var kilobytes = WindowsInventorySource.Number(value);
        // Null also fails "> 0" and returns here; the upper cap keeps the product below
        // long.MaxValue, since 9007199254740991 × 1024 still fits.
        if (kilobytes is not > 0 or > 9_007_199_254_740_991L) return null;
        return kilobytes.Value * 1024L;
    }
    /// <summary>
    /// Trims a string, then gives null for non-strings, empty text, text longer than maximum (200
    /// by default) or any control character.
    /// </summary>
    public static string? Text(object value, int maximum = 200)
    {
        var text = (value as string)?.Trim();
        return !string.IsNullOrEmpty(text) && text.Length <= maximum && !text.Any(char.IsControl) ? text : null;
    }
    /// <summary>
    /// Any exception from the property indexer becomes null, so one unreadable property does not
    /// abort the mapping of a row.
    /// </summary>
    private static object? Cim(ManagementBaseObject row, string property)
    {
        try { return row[property]; } catch { return null; }
    }
    private static long? Number(ManagementBaseObject row, string property) => WindowsInventorySource.Number(Cim(row, property));
    /// <summary>
    /// Gives a decimal string or null; a ulong is formatted directly, so values above long.MaxValue
    /// are not lost by going through the long-based Number.
    /// </summary>
    private static string? UnsignedDecimal(object? value) => value is ulong unsigned ? unsigned.ToString(CultureInfo.InvariantCulture) : WindowsInventorySource.Number(value)?.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Runs one WMI query with a 3-second timeout and maps each row; status stays SUCCESS unless a
    /// limit is hit or something throws, and the rows read so far are always returned.
    /// </summary>
    private static JsonArray Rows(string scope, string query, int maximum, Func<ManagementObject, JsonObject> map, out string status)
    {
        var rows = new JsonArray();
        status = "SUCCESS";
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            searcher.Options.Timeout = TimeSpan.FromSeconds(3);
            using var objects = searcher.Get();
            var time = Stopwatch.StartNew();
            foreach (ManagementObject row in objects)
            {
                // Disposes each row, including the one that triggers the break.
                using (row)
                {
                    // The check runs before adding, so exactly maximum rows stay SUCCESS; with
                    // maximum 8 and nine boards, eight are kept and the status is PARTIAL. The
                    // 8-second clock starts only after Get returns.
                    if (rows.Count >= maximum || time.Elapsed > TimeSpan.FromSeconds(8)) { status = "PARTIAL"; break; }
                    // A row whose mapping throws is skipped; enumeration continues, but the
                    // section becomes PARTIAL.
                    try { rows.Add(map(row)); } catch { status = "PARTIAL"; }
                }
            }
        }
        catch (ManagementException error)
        {
            // A failure after some rows keeps them as PARTIAL; otherwise a missing namespace or
            // class means UNSUPPORTED and anything else FAILED.
            status = rows.Count > 0 ? "PARTIAL" : error.ErrorCode is ManagementStatus.InvalidNamespace or ManagementStatus.InvalidClass ? "UNSUPPORTED" : "FAILED";
        }
        catch
        {
            status = rows.Count > 0 ? "PARTIAL" : "FAILED";
        }
        return rows;
    }
    public static WindowsInventoryFact Read()
    {
        long? bytes = null;
        // Any failure, a false return or an oversized count leaves installedRamBytes null; checked
        // arithmetic would throw into the empty catch instead of wrapping.
        try { if (GetPhysicallyInstalledSystemMemory(out var installed) && installed <= 9_007_199_254_740_991UL) bytes = checked((long)installed * 1024L); } catch { }
        // Up to 64 modules; speeds and widths become decimal strings, and SMBIOS memory type and
        // form factor codes outside the listed ones map to null.
        var modules = Rows("root\\cimv2", "SELECT DeviceLocator,BankLabel,Capacity,Manufacturer,PartNumber,SerialNumber,Speed,ConfiguredClockSpeed,SMBIOSMemoryType,FormFactor,DataWidth,TotalWidth,ConfiguredVoltage FROM Win32_PhysicalMemory", 64, row => new JsonObject
        {
            ["locator"] = Text(Cim(row, "DeviceLocator")), ["bank"] = Text(Cim(row, "BankLabel")), ["capacityBytes"] = Number(row, "Capacity"), ["manufacturer"] = Text(Cim(row, "Manufacturer")), ["partNumber"] = Text(Cim(row, "PartNumber")), ["serial"] = Text(Cim(row, "SerialNumber")), ["speedMtps"] = UnsignedDecimal(Number(row, "Speed")), ["configuredSpeedMtps"] = UnsignedDecimal(Number(row, "ConfiguredClockSpeed")),
            ["memoryType"] = Number(row, "SMBIOSMemoryType") switch { 24 => "DDR3", 26 => "DDR4", 27 => "LPDDR", 28 => "LPDDR2", 29 => "LPDDR3", 30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5", _ => null },
            ["formFactor"] = Number(row, "FormFactor") switch { 8 => "DIMM", 12 => "SODIMM", 21 => "BGA", 22 => "FPBGA", 23 => "LGA", _ => null }, ["dataWidthBits"] = UnsignedDecimal(Number(row, "DataWidth")), ["totalWidthBits"] = UnsignedDecimal(Number(row, "TotalWidth")), ["configuredVoltageMv"] = UnsignedDecimal(Number(row, "ConfiguredVoltage")), ["source"] = "wmi"
        }, out var moduleStatus);
        // Only arrays with Use=3 are queried. MaxCapacityEx is preferred; the fallback MaxCapacity
        // is dropped when it equals exactly 2147483648. freeReplaceableSockets is always null
        // here.
        var arrays = Rows("root\\cimv2", "SELECT MemoryDevices,MaxCapacity,MaxCapacityEx,Use FROM Win32_PhysicalMemoryArray WHERE Use=3", 16, row => new JsonObject { ["reportedMemoryDevices"] = Number(row, "MemoryDevices"), ["maximumCapacityBytes"] = KilobytesToBytes(Cim(row, "MaxCapacityEx")) ?? (Number(row, "MaxCapacity") is 2_147_483_648L ? null : KilobytesToBytes(Cim(row, "MaxCapacity"))), ["freeReplaceableSockets"] = null, ["source"] = "wmi" }, out var arrayStatus);
        var boards = Rows("root\\cimv2", "SELECT Manufacturer,Product,Version FROM Win32_BaseBoard", 8, row => new JsonObject { ["manufacturer"] = Text(Cim(row, "Manufacturer")), ["model"] = Text(Cim(row, "Product")), ["version"] = Text(Cim(row, "Version")), ["source"] = "wmi" }, out var boardStatus);
        var graphics = Rows("root\\cimv2", "SELECT Name,DriverVersion,VideoProcessor FROM Win32_VideoController", 8, row => new JsonObject { ["name"] = Text(Cim(row, "Name")), ["driverVersion"] = Text(Cim(row, "DriverVersion")), ["processor"] = Text(Cim(row, "VideoProcessor")), ["source"] = "wmi" }, out var graphicsStatus);
        // Disk rows are mapped by StorageHealth, so a slow disk lookup counts against the 8-second
        // limit in Rows.
        var disks = Rows(Storage, "SELECT DeviceId,FriendlyName,SerialNumber,Size,HealthStatus,OperationalStatus,FirmwareVersion FROM MSFT_PhysicalDisk", 16, StorageHealth, out var diskStatus);
        var sections = new JsonArray();
        // Pairs each section name with its status from Rows, in a fixed order.
        foreach (var name in new[] { ("MEMORY_MODULES", moduleStatus), ("MEMORY_ARRAYS", arrayStatus), ("MOTHERBOARD", boardStatus), ("GRAPHICS", graphicsStatus), ("STORAGE_HEALTH", diskStatus) })
            sections.Add(new JsonObject { ["name"] = name.Item1, ["status"] = name.Item2 });
        return WindowsInventoryFact.Known("hardware.advanced", new JsonObject { ["schemaVersion"] = 1, ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["sections"] = sections, ["installedRamBytes"] = bytes, ["installedRamSource"] = "windows_api", ["memoryModules"] = modules, ["memoryArrays"] = arrays, ["motherboards"] = boards, ["graphics"] = graphics, ["storageHealth"] = disks }, "windows_collector", null);
    }
    private static long? Positive(long? value) => value is > 0 ? value : null;
    /// <summary>
    /// Accepts "Year: YYYY Week: W" or YYYY and a two-digit week joined by "-", a space or nothing;
    /// e.g. "Year: 2021 Week: 7" gives "2021-07".
    /// </summary>
    public static string? ManufactureYearWeek(object? value, int currentYear)
    {
        // Input over 40 characters is rejected before trimming and matching.
        if (value is not string text || text.Length > 40) return null;
        var match = System.Text.RegularExpressions.Regex.Match(text.Trim(), @"\A(?:Year: (?<year>\d{4}) Week: (?<week>\d{1,2})|(?<year>\d{4})[- ]?(?<week>\d{2}))\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // Years from 1970 to currentYear and weeks 1 to 53 pass; anything else gives null.
        if (!match.Success || !int.TryParse(match.Groups["year"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var year) || !int.TryParse(match.Groups["week"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var week) || year < 1970 || year > currentYear || week is < 1 or > 53) return null;
        return $"{year:D4}-{week:D2}";
    }
    /// <summary>
    /// Every key is present from the start with null or the CIM value, and "sources" records which
    /// fields came from "cim" or "windows_nvme".
    /// </summary>
    private static JsonObject StorageHealth(ManagementObject disk)
    {
        var fields = new JsonObject();
        var result = new JsonObject { ["name"] = Text(Cim(disk, "FriendlyName")), ["serial"] = Text(Cim(disk, "SerialNumber")), ["capacityBytes"] = Number(disk, "Size"), ["firmwareVersion"] = Text(Cim(disk, "FirmwareVersion")), ["healthStatus"] = Number(disk, "HealthStatus") switch { 0 => "HEALTHY", 1 => "WARNING", 2 => "UNHEALTHY", _ => null }, ["powerOnHours"] = null, ["temperatureC"] = null, ["temperatureLimitC"] = null, ["wearPercent"] = null, ["manufactureYearWeek"] = null, ["readErrorsUncorrected"] = null, ["writeErrorsUncorrected"] = null, ["powerCycles"] = null, ["unsafeShutdowns"] = null, ["mediaErrors"] = null, ["errorLogEntries"] = null, ["criticalWarning"] = null, ["dataUnitsRead"] = null, ["dataUnitsWritten"] = null, ["availableSparePercent"] = null, ["availableSpareThresholdPercent"] = null, ["collectorStatus"] = "PARTIAL", ["sources"] = fields };
        foreach (var field in new[] { "name", "serial", "capacityBytes", "firmwareVersion", "healthStatus" })
            if (result[field] is not null) fields[field] = "cim";
        try
        {
            // Follows the disk's association to its reliability counter with a 2-second timeout;
            // counters are read only if exactly one comes back, and any error leaves the nulls.
            using var reliability = disk.GetRelated("MSFT_StorageReliabilityCounter", "MSFT_PhysicalDiskToStorageReliabilityCounter", null, null, null, null, false, new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(2) });
            if (reliability.Count == 1) foreach (ManagementObject row in reliability)
            {
                using (row)
                {
                    Set("powerOnHours", UnsignedDecimal(Cim(row, "PowerOnHours")), result, fields);
                    // Wear above 255 or missing becomes null.
                    Set("wearPercent", Number(row, "Wear") is <= 255 ? Number(row, "Wear")!.Value : null, result, fields);
                    // Temperatures are kept only from 1 to 200 °C; 0, negatives and larger values
                    // become null.
                    var temperature = Number(row, "Temperature"); Set("temperatureC", temperature is > 0 and <= 200 ? temperature : null, result, fields);
                    var limit = Number(row, "TemperatureMax"); Set("temperatureLimitC", limit is > 0 and <= 200 ? limit : null, result, fields);
                    Set("manufactureYearWeek", ManufactureYearWeek(Cim(row, "ManufactureDate"), DateTime.UtcNow.Year), result, fields);
                    Set("readErrorsUncorrected", UnsignedDecimal(Cim(row, "ReadErrorsUncorrected")), result, fields);
                    Set("writeErrorsUncorrected", UnsignedDecimal(Cim(row, "WriteErrorsUncorrected")), result, fields);
                }
            }
        }
        catch { }
        var serial = result["serial"]?.GetValue<string?>();
        var capacity = Number(disk, "Size");
        // NVMe lookup needs a serial of at least four characters that is not all zeros, plus a
        // positive disk size.
        if (!string.IsNullOrWhiteSpace(serial) && serial.Length >= 4 && !serial.All(c => c == '0') && capacity is > 0)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Index,SerialNumber,Size,TracksPerCylinder,SectorsPerTrack,BytesPerSector FROM Win32_DiskDrive"); searcher.Options.Timeout = TimeSpan.FromSeconds(2);
                using var drives = searcher.Get(); var matches = new System.Collections.Generic.List<int>();
                // A drive matches on a case-insensitive serial, a capacity within
                // WindowsStorageInventory's geometry-based tolerance and an index from 0 to 255.
                foreach (ManagementObject drive in drives)
                    using (drive)
                        if (string.Equals(Text(Cim(drive, "SerialNumber")), serial, StringComparison.OrdinalIgnoreCase)
                            && WindowsStorageInventory.CapacityMatches(Number(drive, "Size"), capacity, WindowsStorageInventory.GeometryCylinder(Number(drive, "TracksPerCylinder"), Number(drive, "SectorsPerTrack"), Number(drive, "BytesPerSector")))
                            && Number(drive, "Index") is >= 0 and <= 255)
                            matches.Add((int)Number(drive, "Index")!.Value);
                // Only a single match is used; non-null NVMe values overwrite CIM values, and each
                // is cloned because a JsonNode can belong to only one parent.
                if (matches.Count == 1 && NvmeHealth.Read(matches[0]) is { } nvme)
                    foreach (var property in nvme) if (property.Value is not null)
                        {
                            result[property.Key] = property.Value!.DeepClone();
                            fields[property.Key] = "windows_nvme";
                        }
            }
            catch { }
        }
        // SUCCESS needs health status, power-on hours and temperature, whichever source supplied
        // them; otherwise the disk stays PARTIAL.
        if (result["healthStatus"] is not null && result["powerOnHours"] is not null && result["temperatureC"] is not null) result["collectorStatus"] = "SUCCESS";
        return result;
        // Always writes the field, even with null, but marks the source "cim" only for a non-null
        // value.
        void Set(string property, object? value, JsonObject output, JsonObject sources) { output[property] = System.Text.Json.JsonSerializer.SerializeToNode(value); if (value is not null) sources[property] = "cim"; }
    }
}

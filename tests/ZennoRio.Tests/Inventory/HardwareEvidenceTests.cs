/*
 * Hand-built inputs drive the inventory parsers directly: a raw SMBIOS table for MemoryTopology, a
 * query delegate for BatteryDetails, geometry arithmetic for WindowsStorageInventory, a 512-byte
 * NVMe health log, before and after counter samples for NetworkQualityEvidence, and event lists
 * for ReliabilityEvidence. Each test checks the JSON or array output, including the edge cases
 * that downgrade or reject a result.
 */
using System.Buffers.Binary;
using System.Text;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Tests.Inventory;

public class HardwareEvidenceTests
{
    /// <summary>
    /// Lays out one SMBIOS structure: type, a length byte covering the 4-byte header plus data, the
    /// handle in little-endian order, then the string set. Strings are joined by NUL and closed by
    /// a double NUL, so "DIMM A" ends as "DIMM A\0\0"; with no strings the set is two zero bytes.
    /// </summary>
    private static byte[] Structure(byte type, ushort handle, byte[] data, params string[] strings)
    {
        var head = new byte[] { type, (byte)(data.Length + 4), (byte)handle, (byte)(handle >> 8) };
        var tail = strings.Length == 0 ? new byte[2] : Encoding.ASCII.GetBytes(string.Join('\0', strings) + "\0\0");
        return [.. head, .. data, .. tail];
    }

    [Fact]
    public void MemoryTopologyCountsSystemArraysWithErrorCorrection()
    {
        // Type 16: location 3, use 3 (system memory), error correction 6 (multi-bit ECC), 16 GiB, 2 devices.
        var array = new byte[19]; array[0] = 3; array[1] = 3; array[2] = 6;
        // Data indexes are structure offsets minus 4: index 3 is the maximum capacity in KiB
        // (16*1024*1024 KiB = 16 GiB), index 7 is a handle set to 0xFFFE, and index 9 is the
        // device count, 2.
        BinaryPrimitives.WriteUInt32LittleEndian(array.AsSpan(3), 16 * 1024 * 1024); BinaryPrimitives.WriteUInt16LittleEndian(array.AsSpan(7), 0xFFFE); BinaryPrimitives.WriteUInt16LittleEndian(array.AsSpan(9), 2);
        // In the type 17 body the first word links to the array handle 0x10, index 8 holds the
        // size in MB (0x2000 = 8192 MB = 8 GiB) and index 12 points the locator at string 1. A
        // size of 0 marks an empty socket, and the test expects one free socket from the device
        // built with it.
        byte[] Device(ushort size) { var d = new byte[28]; BinaryPrimitives.WriteUInt16LittleEndian(d, 0x10); BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(8), size); d[10] = 9; d[12] = 1; d[14] = 26; return d; }
        // Type 127 closes the table.
        byte[] body = [.. Structure(16, 0x10, array), .. Structure(17, 0x11, Device(0x2000), "DIMM A"), .. Structure(17, 0x12, Device(0), "DIMM B"), .. Structure(127, 0x13, [])];
        var raw = new byte[8 + body.Length];
        // The raw buffer starts with an 8-byte header whose 32-bit length at offset 4 must match
        // the structures that follow.
        BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(4), (uint)body.Length); body.CopyTo(raw, 8);

        var topology = MemoryTopology.Parse(raw);
        Assert.Equal("SUCCESS", topology["status"]!.GetValue<string>());
        var parsed = Assert.Single(topology["arrays"]!.AsArray())!;
        Assert.Equal(16L * 1024 * 1024 * 1024, parsed["firmwareMaximumBytes"]!.GetValue<long>());
        Assert.Equal(1, parsed["freeReplaceableSockets"]!.GetValue<int>());
        Assert.Equal(8L * 1024 * 1024 * 1024, topology["slots"]![0]!["capacityBytes"]!.GetValue<long>());
        Assert.Equal("DIMM A", topology["slots"]![0]!["locator"]!.GetValue<string>());

        // Offset 8 + 4 + 1 is byte 5 of the first structure, the array's use field. With a value
        // other than 3 the single array no longer counts as system memory, and Parse reports
        // UNSUPPORTED.
        raw[8 + 4 + 1] = 4; // use 4: non-volatile RAM
        Assert.Equal("UNSUPPORTED", MemoryTopology.Parse(raw)["status"]!.GetValue<string>());
        // Raising the declared length one byte past the buffer makes Parse throw
        // InvalidDataException instead of returning a status.
        raw[4]++;
        Assert.Throws<InvalidDataException>(() => MemoryTopology.Parse(raw));
    }

    [Fact]
    public void BatteryDetailsJoinTheWmiClasses()
    {
        var queried = new List<string>();
        BatteryDetails.QueryResult Query(string name, string[] _)
        {
            queried.Add(name);
            // Every row carries the same InstanceName B0 and Tag 1, so rows from the different
            // classes describe one battery.
            Dictionary<string, object> Row(params (string, object)[] values) => values.Append(("InstanceName", "B0")).Append(("Tag", 1u)).ToDictionary(v => v.Item1, v => v.Item2);
            // Only these three names get rows and any other name throws; from this setup the
            // assertions expect four queries, a PARTIAL status and no cycleCount.
            return name switch
            {
                "BatteryStaticData" => new("SUCCESS", [Row(("DeviceName", "Battery"), ("ManufactureName", "ACME"), ("DesignedCapacity", 45000u), ("Capabilities", 0x80000000u))]),
                "BatteryFullChargedCapacity" => new("SUCCESS", [Row(("FullChargedCapacity", 40123u))]),
                "BatteryStatus" => new("SUCCESS", [Row(("Voltage", 12000u), ("RemainingCapacity", 30000u), ("Charging", true), ("Discharging", false), ("PowerOnline", true))]),
                _ => throw new InvalidOperationException()
            };
        }
        var batteries = BatteryDetails.Read(Query);
        Assert.Equal("PARTIAL", batteries["status"]!.GetValue<string>());
        var item = Assert.Single(batteries["items"]!.AsArray())!;
        Assert.Equal("SYSTEM_BATTERY", item["kind"]!.GetValue<string>());
        // Wear is (designed - full charge) / designed as a percentage rounded to two places:
        // (45000 - 40123) / 45000 = 10.837..., shown as 10.84.
        Assert.Equal(10.84, item["wearPercent"]!.GetValue<double>());
        Assert.Equal(30000, item["remainingCapacityMwh"]!.GetValue<long>());
        Assert.Null(item["cycleCount"]);
        Assert.Equal(4, queried.Count);
        // When every query fails and returns no rows, the status is FAILED.
        Assert.Equal("FAILED", BatteryDetails.Read((_, _) => new("FAILED", []))["status"]!.GetValue<string>());
    }

    [Fact]
    public void DiskMatchingAllowsOneCylinderOfSlack()
    {
        // The cylinder is the product of the three geometry values, 255 * 63 * 512 = 8,225,280. A
        // zero or missing factor, or a product that overflows long, gives null.
        var cylinder = WindowsStorageInventory.GeometryCylinder(255, 63, 512);
        Assert.Equal(8_225_280, cylinder);
        Assert.Null(WindowsStorageInventory.GeometryCylinder(255, 0, 512));
        Assert.Null(WindowsStorageInventory.GeometryCylinder(null, 63, 512));
        Assert.Null(WindowsStorageInventory.GeometryCylinder(long.MaxValue, 2, 1));
        // The second capacity may exceed the first by less than one cylinder: +8,225,279 matches,
        // +8,225,280 does not, and any shortfall fails. Without a cylinder only equal values
        // match, and a null first capacity never matches.
        Assert.True(WindowsStorageInventory.CapacityMatches(1_000_000_000, 1_000_000_000 + 8_225_279, cylinder));
        Assert.False(WindowsStorageInventory.CapacityMatches(1_000_000_000, 1_000_000_000 + 8_225_280, cylinder));
        Assert.False(WindowsStorageInventory.CapacityMatches(1_000_000_000, 999_999_999, cylinder));
        Assert.True(WindowsStorageInventory.CapacityMatches(1000, 1000, null));
        Assert.False(WindowsStorageInventory.CapacityMatches(1000, 1001, null));
        Assert.False(WindowsStorageInventory.CapacityMatches(null, 1000, cylinder));
    }

    [Fact]
    public void NvmeHealthLogIsParsed()
    {
        var log = new byte[512];
        // The bytes follow the NVMe SMART/health log: critical warning 1, composite temperature
        // 318 K (shown as 318 - 273 = 45 °C), available spare 100, its threshold 10 and percentage
        // used 3.
        log[0] = 1; BinaryPrimitives.WriteUInt16LittleEndian(log.AsSpan(1), 318); log[3] = 100; log[4] = 10; log[5] = 3;
        // Data units read at offset 32 is a 128-bit counter, and 2^64 + 5 does not fit in ulong.
        // That is why counters come back as decimal strings such as 18446744073709551621.
        BinaryPrimitives.WriteUInt128LittleEndian(log.AsSpan(32), ((UInt128)1 << 64) + 5);
        // Offset 128 holds power-on hours; counters left at zero, such as media errors, are still
        // reported as "0".
        BinaryPrimitives.WriteUInt128LittleEndian(log.AsSpan(128), 1234);
        var health = NvmeHealth.Parse(log)!;
        Assert.Equal(new[] { "criticalWarning", "temperatureC", "availableSparePercent", "availableSpareThresholdPercent", "wearPercent", "dataUnitsRead", "dataUnitsWritten", "powerCycles", "powerOnHours", "unsafeShutdowns", "mediaErrors", "errorLogEntries" }, health.Select(p => p.Key).ToArray());
        Assert.Equal(45, health["temperatureC"]!.GetValue<int>());
        Assert.Equal(3, health["wearPercent"]!.GetValue<byte>());
        Assert.Equal("18446744073709551621", health["dataUnitsRead"]!.GetValue<string>());
        Assert.Equal("1234", health["powerOnHours"]!.GetValue<string>());
        Assert.Equal("0", health["mediaErrors"]!.GetValue<string>());
        // A temperature of 0 counts as not reported, so the key becomes null.
        BinaryPrimitives.WriteUInt16LittleEndian(log.AsSpan(1), 0);
        Assert.Null(NvmeHealth.Parse(log)!["temperatureC"]);
        // Anything shorter than the full 512-byte log yields null.
        Assert.Null(NvmeHealth.Parse(log.AsSpan(0, 511)));
    }

    [Fact]
    public void NetworkQualityProjectsCounterDeltas()
    {
        var id = Guid.NewGuid().ToString("B");
        // Each sample reports id in braced GUID form and 7 for every counter except bytesReceived,
        // so only that counter moves between samples.
        AdapterCounters Sample(long received, long? speed = 1_000_000_000) => new(id, "Ethernet", "Ethernet", speed, NetworkQualityEvidence.CounterKeys.ToDictionary(k => k, k => (long?)(k == "bytesReceived" ? received : 7)));
        var start = DateTimeOffset.UtcNow;
        // Going from 1000 to 1500 received bytes over one second gives a delta of 500 on the first
        // counter, and the id comes back in plain hyphenated form.
        var quality = NetworkQualityEvidence.Project([Sample(1000)], [Sample(1500)], 1000, start, start.AddSeconds(1));
        Assert.Equal("SUCCESS", quality["status"]!.GetValue<string>());
        var row = quality["interfaces"]![0]!;
        Assert.Equal(Guid.Parse(id).ToString("D"), row["interfaceId"]!.GetValue<string>());
        Assert.Equal(500, row["counters"]![0]!["delta"]!.GetValue<long>());

        // A counter that goes down is taken as a reset: the result is PARTIAL with a COUNTER_RESET
        // warning rather than a negative delta.
        var reset = NetworkQualityEvidence.Project([Sample(1500)], [Sample(1000)], 1000, start, start.AddSeconds(1));
        Assert.Equal("PARTIAL", reset["status"]!.GetValue<string>());
        Assert.Equal("COUNTER_RESET", reset["warnings"]![0]!.GetValue<string>());
        // With 500 as the third argument instead of 1000 and the same one-second window, the
        // projection is FAILED; with no samples at all it is UNSUPPORTED.
        Assert.Equal("FAILED", NetworkQualityEvidence.Project([Sample(1)], [Sample(2)], 500, start, start.AddSeconds(1))["status"]!.GetValue<string>());
        Assert.Equal("UNSUPPORTED", NetworkQualityEvidence.Project([], [], 1000, start, start.AddSeconds(1))["status"]!.GetValue<string>());
    }

    [Fact]
    public void ReliabilityQueriesAndNormalizesEvents()
    {
        var application = ReliabilityEvidence.Query("Application");
        var system = ReliabilityEvidence.Query("System");
        // Each channel's XPath carries only its own providers and IDs, and 604800000 ms is a
        // seven-day lookback.
        Assert.Contains("Provider[@Name='Application Error'] and (EventID=1000)", application);
        Assert.DoesNotContain("'disk'", application);
        Assert.Contains("Provider[@Name='disk'] and (EventID=7 or EventID=11", system);
        Assert.DoesNotContain("Application Error", system);
        Assert.Contains("timediff(@SystemTime) <= 604800000", system);

        var at = DateTimeOffset.UtcNow;
        ReliabilityEvent Event(long record, int ageHours, string provider = "disk", int id = 7, string category = "STORAGE_ERROR", string channel = "System") => new(channel, provider, id, record, at.AddHours(-ageHours), 2, category);
        // Only records 1 and 2 survive. Each of the others changes one thing: record 1 again, a
        // disk event labelled HARDWARE_ERROR, an event 200 hours old (past seven days), one on the
        // Application channel, and disk ID 8.
        var events = ReliabilityEvidence.Normalize([Event(1, 1), Event(2, 2, "Microsoft-Windows-WHEA-Logger", 17, "HARDWARE_ERROR"), Event(1, 3), Event(3, 1, category: "HARDWARE_ERROR"), Event(4, 200), Event(5, 1, channel: "Application"), Event(6, 1, id: 8)], "System", at);
        Assert.Equal(new[] { 1L, 2L }, events.Select(e => e.RecordId).ToArray());
        // Forty matching events are cut to 32.
        Assert.Equal(32, ReliabilityEvidence.Normalize(Enumerable.Range(0, 40).Select(i => Event(i, 1)), "System", at).Length);
    }
}

using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>
/// The NVMe SMART / Health Information log (page 02h) of one physical drive, in the storage health
/// row's field names.
/// </summary>
public static class NvmeHealth
{
    private const uint IoctlStorageQueryProperty = 0x2D1400;
    // STORAGE_PROPERTY_QUERY (8 bytes of id and type) holds STORAGE_PROTOCOL_SPECIFIC_DATA (40 bytes),
    // and the log page follows it. The reply starts with STORAGE_PROTOCOL_DATA_DESCRIPTOR (version,
    // size, then the same 40 bytes), so the page sits at offset 48 either way.
    private const int Header = 8, Specific = 40, LogBytes = 512;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint mode, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

    public static JsonObject? Read(int diskIndex)
    {
        try
        {
            using var handle = CreateFile($@"\\.\PhysicalDrive{diskIndex}", 0xC0000000, 3, 0, 3, 0, 0);
            if (handle.IsInvalid) return null;
            var buffer = new byte[Header + Specific + LogBytes];
            // StorageDeviceProtocolSpecificProperty (50), PropertyStandardQuery (0); ProtocolTypeNvme
            // (3), NVMeDataTypeLogPage (2), log page 2, the data right after the 40-byte block.
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(0), 50);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(8), 3);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(12), 2);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(16), 2);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(24), Specific);
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(28), LogBytes);
            if (!DeviceIoControl(handle, IoctlStorageQueryProperty, buffer, buffer.Length, buffer, buffer.Length, out var returned, 0) || returned < Header + Specific) return null;
            // The descriptor's own offset and length must point inside what came back.
            var offset = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(Header + 16));
            var length = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(Header + 20));
            if (offset < Specific || length < LogBytes || Header + offset + LogBytes > returned) return null;
            return Parse(buffer.AsSpan(Header + offset, LogBytes));
        }
        catch { return null; }
    }

    /// <summary>
    /// Null under 512 bytes. The composite temperature is in kelvin and kept only within 1..200 C;
    /// 16-byte counters become decimal text so that they stay exact.
    /// </summary>
    public static JsonObject? Parse(ReadOnlySpan<byte> log)
    {
        if (log.Length < LogBytes) return null;
        var celsius = BinaryPrimitives.ReadUInt16LittleEndian(log.Slice(1, 2)) - 273;
        static string Counter(ReadOnlySpan<byte> log, int at) => BinaryPrimitives.ReadUInt128LittleEndian(log.Slice(at, 16)).ToString(CultureInfo.InvariantCulture);
        return new JsonObject
        {
            ["criticalWarning"] = log[0], ["temperatureC"] = celsius is >= 1 and <= 200 ? celsius : (int?)null,
            ["availableSparePercent"] = log[3], ["availableSpareThresholdPercent"] = log[4], ["wearPercent"] = log[5],
            ["dataUnitsRead"] = Counter(log, 32), ["dataUnitsWritten"] = Counter(log, 48), ["powerCycles"] = Counter(log, 112), ["powerOnHours"] = Counter(log, 128),
            ["unsafeShutdowns"] = Counter(log, 144), ["mediaErrors"] = Counter(log, 160), ["errorLogEntries"] = Counter(log, 176)
        };
    }
}

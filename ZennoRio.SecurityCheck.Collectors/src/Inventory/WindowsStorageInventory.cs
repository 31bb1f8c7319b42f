using System.Management;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>
/// The hardware.physicalDisks and hardware.volumes facts, from the Windows storage provider and the
/// fixed drives.
/// </summary>
public static class WindowsStorageInventory
{
    private const string Storage = "root\\Microsoft\\Windows\\Storage";
    private static string? DiskType(long? mediaType)=>mediaType is 3?"HDD":mediaType is 4?"SSD":mediaType is 5?"SCM":null;
    private static string? BusType(long? value)=>value is 6?"FIBRE":value is 7?"USB":value is 11?"SATA":value is 17?"NVME":null;

    public static IReadOnlyList<WindowsInventoryFact> Read()
    {
        // Drive letter to disk numbers, from the partitions. Null when the query failed.
        Dictionary<char, int[]>? partitions = null;
        try { partitions = Rows("SELECT DiskNumber,DriveLetter FROM MSFT_Partition", 256, out _).Select(r => (Letter: r["DriveLetter"] is char c ? char.ToUpperInvariant(c) : '\0', Disk: WindowsInventorySource.Number(r["DiskNumber"]))).Where(p => p.Letter is >= 'A' and <= 'Z' && p.Disk is >= 0 and <= int.MaxValue).GroupBy(p => p.Letter).ToDictionary(g => g.Key, g => g.Select(p => (int)p.Disk!.Value).Distinct().Order().ToArray()); } catch { }
        var systemLetter = char.ToUpperInvariant(Path.GetPathRoot(Environment.SystemDirectory)?.FirstOrDefault() ?? '\0');
        var systemDisks = partitions?.GetValueOrDefault(systemLetter);
        return [PhysicalDisks(systemDisks, partitions is null), Volumes(partitions, systemLetter)];
    }

    private static WindowsInventoryFact PhysicalDisks(int[]? systemDisks, bool partitionsFailed)
    {
        const string key = "hardware.physicalDisks";
        try
        {
            var rows = Rows("SELECT DeviceId,FriendlyName,SerialNumber,Size,MediaType,BusType FROM MSFT_PhysicalDisk", 16, out var dropped);
            var partial = partitionsFailed || dropped;
            var disks = new List<PhysicalStorageDisk>();
            foreach (var row in rows)
            {
                try
                {
                    int? number = int.TryParse(row["DeviceId"] as string, out var n) && n >= 0 ? n : null;
                    disks.Add(new PhysicalStorageDisk(number, AdvancedHardwareInventory.Text(row["FriendlyName"]!)!, AdvancedHardwareInventory.Text(row["SerialNumber"]!)!, WindowsInventorySource.Number(row["Size"]),
                        DiskType(WindowsInventorySource.Number(row["MediaType"]))!, BusType(WindowsInventorySource.Number(row["BusType"]))!, systemDisks is null || number is null ? null : systemDisks.Contains(number.Value), "wmi"));
                }
                catch { partial = true; }
            }
            return partial ? WindowsInventoryFact.Partial(key, disks, "wmi") : WindowsInventoryFact.Known(key, disks, "wmi");
        }
        catch { return WindowsInventoryFact.Unknown(key, "wmi"); }
    }

    private static WindowsInventoryFact Volumes(Dictionary<char, int[]>? partitions, char systemLetter)
    {
        const string key = "hardware.volumes";
        try
        {
            var partial = partitions is null;
            var volumes = new List<StorageVolume>();
            // Only fixed drives with a letter root such as C:\ are listed; one that cannot be read
            // is dropped.
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.Name.Length == 3 && char.IsAsciiLetterUpper(d.Name[0]) && d.Name.EndsWith(@":\", StringComparison.Ordinal)))
            {
                try { volumes.Add(new StorageVolume(drive.Name, drive.TotalSize, drive.TotalFreeSpace, drive.Name[0] == systemLetter, partitions?.GetValueOrDefault(drive.Name[0]) ?? [])); }
                catch { partial = true; }
            }
            return partial ? WindowsInventoryFact.Partial(key, volumes, "wmi") : WindowsInventoryFact.Known(key, volumes, "wmi");
        }
        catch { return WindowsInventoryFact.Unknown(key, "wmi"); }
    }

    /// <summary>
    /// Copies the selected properties of at most maximum rows; dropped tells whether more came.
    /// </summary>
    private static List<Dictionary<string, object?>> Rows(string query, int maximum, out bool dropped)
    {
        dropped = false;
        var rows = new List<Dictionary<string, object?>>();
        using var searcher = new ManagementObjectSearcher(Storage, query);
        searcher.Options.Timeout = TimeSpan.FromSeconds(4);
        using var objects = searcher.Get();
        var names = query[7..query.IndexOf(" FROM ", StringComparison.Ordinal)].Split(',');
        foreach (ManagementBaseObject row in objects)
            using (row)
            {
                if (rows.Count >= maximum) { dropped = true; break; }
                rows.Add(names.ToDictionary(n => n, n => { try { return row[n]; } catch { return null; } }));
            }
        return rows;
    }

    /// <summary>
    /// True when a disk size lies in [driveSize, driveSize + one cylinder): Win32_DiskDrive counts
    /// whole cylinders only. Without a cylinder size the two must be equal.
    /// </summary>
    public static bool CapacityMatches(long? driveSize, long? diskSize, long? cylinderBytes) =>
        driveSize is > 0 && diskSize is > 0 && (cylinderBytes is > 0 ? diskSize >= driveSize && diskSize - driveSize < cylinderBytes : diskSize == driveSize);

    /// <summary>
    /// Tracks per cylinder × sectors per track × bytes per sector; null for a missing or non-positive
    /// factor or an overflow.
    /// </summary>
    public static long? GeometryCylinder(long? tracksPerCylinder, long? sectorsPerTrack, long? bytesPerSector)
    {
        if (tracksPerCylinder is not > 0 || sectorsPerTrack is not > 0 || bytesPerSector is not > 0) return null;
        try { return checked(tracksPerCylinder.Value * sectorsPerTrack.Value * bytesPerSector.Value); } catch (OverflowException) { return null; }
    }
}

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>Represents a physical storage disk discovered on the host.</summary>
/// <param name="DiskNumber">Operating-system disk identifier when available.</param>
/// <param name="Name">Disk friendly name or model name when available.</param>
/// <param name="Serial">Disk serial number when available.</param>
/// <param name="CapacityBytes">Disk capacity in bytes when available.</param>
/// <param name="MediaType">Media type reported by the subsystem when available.</param>
/// <param name="BusType">Bus type reported by the subsystem when available.</param>
/// <param name="IsSystemDisk">Whether the disk is marked as the system disk when available.</param>
/// <param name="MediaSource">Best-effort source used for media-type classification.</param>
public sealed record PhysicalStorageDisk(
    int? DiskNumber,
    string Name,
    string Serial,
    long? CapacityBytes,
    string MediaType,
    string BusType,
    bool? IsSystemDisk,
    string MediaSource);

/// <summary>Represents a logical storage volume mapped to one or more physical disks.</summary>
/// <param name="Drive">Logical drive identifier such as <c>C:\</c> or <c>/</c>.</param>
/// <param name="CapacityBytes">Total volume capacity in bytes.</param>
/// <param name="FreeBytes">Free space available on the volume in bytes.</param>
/// <param name="IsSystemVolume">Whether the volume is considered the system volume when available.</param>
/// <param name="DiskNumbers">Disk identifiers backing the volume when available.</param>
public sealed record StorageVolume(
    string Drive,
    long CapacityBytes,
    long FreeBytes,
    bool? IsSystemVolume,
    int[] DiskNumbers);

/// <summary>Represents an aggregated storage medium entry used by snapshot summaries.</summary>
/// <param name="Serial">Physical disk serial number when available.</param>
/// <param name="Capacity">Total aggregated or disk capacity in bytes when available.</param>
/// <param name="Type">Media type, for example <c>SSD</c> or <c>HDD</c>.</param>
/// <param name="Bus">Bus or transport type when available.</param>
/// <param name="Name">Disk friendly name when available.</param>
public sealed record StorageMedium(
    string Serial,
    long? Capacity,
    string Type,
    string Bus,
    string? Name = null);

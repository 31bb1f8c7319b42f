using System;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

/// <summary>One drive with its capacity and usage.</summary>
public sealed record DisplayVolume(
    string Drive,
    long? CapacityBytes,
    long? FreeBytes,
    double? UsedPercent,
    string Source);

/// <summary>Resource readings from the local endpoint.</summary>
public sealed record EndpointMeters(
    DateTimeOffset At,
    double? Cpu,
    double? Ram,
    double? Disk,
    double? Temperature,
    string? Drive,
    DateTimeOffset? TemperatureAt = null);

/// <summary>
/// Point-in-time snapshot of what the machine has.
/// </summary>
public sealed record EndpointPresentation(
    DateTimeOffset At,
    DisplayFact[] Configuration,
    string? Antivirus,
    bool? AntivirusEnabled,
    bool? Realtime,
    bool? PendingRestart,
    EndpointMeters Meters);

/*
 * Immutable record pairing one host's observations and BitLocker drive fact with schema version
 * and collection time.
 */
using System;
using ZennoRio.SecurityCheck.Contracts;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public sealed record PrivilegedEndpointSnapshot(
    int SchemaVersion,
    string Hostname,
    DateTimeOffset CollectedAt,
    ObservationCandidate[] Observations,
    WindowsInventoryFact BitLockerDrives);

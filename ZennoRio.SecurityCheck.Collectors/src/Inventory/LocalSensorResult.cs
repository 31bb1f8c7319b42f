/*
 * Holds one local sensor read: the sensors found, an error string and an optional collection time.
 * Each can be set only at creation or through a with-expression.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;

namespace ZennoRio.SecurityCheck.Collectors.Inventory;

public sealed record LocalSensorResult(IReadOnlyList<HardwareSensor> Sensors, string Error, DateTimeOffset? CollectedAt = null)
{
    public IReadOnlyList<HardwareSensor> Sensors { get; init; } = Sensors;
    public string Error { get; init; } = Error;
    public DateTimeOffset? CollectedAt { get; init; } = CollectedAt;
}

/*
 * Immutable record holding one host's CPU temperature reading: schema version, host name,
 * collection time, an optional Celsius value and an optional error text.
 */
using System.Text.Json.Nodes;
namespace ZennoRio.SecurityCheck.Collectors.Inventory;
public sealed record AgentCpuTemperatureSnapshot
{
    public int SchemaVersion { get; init; }
    public string Hostname { get; init; } = null!;
    public DateTimeOffset CollectedAt { get; init; }
    public double? TemperatureC { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Hand-written constructor and Deconstruct use the order SchemaVersion, Hostname, CollectedAt,
    /// TemperatureC, Error, so construction and deconstruction match positionally.
    /// </summary>
    public AgentCpuTemperatureSnapshot(int SchemaVersion, string Hostname, DateTimeOffset CollectedAt, double? TemperatureC, string? Error) =>
        (this.SchemaVersion, this.Hostname, this.CollectedAt, this.TemperatureC, this.Error) = (SchemaVersion, Hostname, CollectedAt, TemperatureC, Error);
    public void Deconstruct(out int SchemaVersion, out string Hostname, out DateTimeOffset CollectedAt, out double? TemperatureC, out string? Error) =>
        (SchemaVersion, Hostname, CollectedAt, TemperatureC, Error) = (this.SchemaVersion, this.Hostname, this.CollectedAt, this.TemperatureC, this.Error);
}

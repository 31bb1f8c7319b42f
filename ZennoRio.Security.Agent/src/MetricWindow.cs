/*
 * Collects cpu, ram, disk and temperature readings as they arrive and, on Drain, turns each series
 * into one aggregate of count, minimum, average, maximum and the last value with its time, then
 * empties it. One lock guards Add and Drain, so a reading added during a drain waits and falls
 * into the next window.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Security.Agent;

/// <summary>Live meter readings gathered between two telemetry packets, summarised per series.</summary>
public sealed class MetricWindow
{
    /// <summary>
    /// This order must match the order of the meter values zipped in Add.
    /// </summary>
    private static readonly string[] Series = ["cpu", "ram", "disk", "temperature"];
    private readonly object gate = new();
    private readonly Dictionary<string, List<(double Value, DateTimeOffset At)>> samples = Series.ToDictionary(s => s, _ => new List<(double, DateTimeOffset)>());

    public void Add(EndpointMeters meters)
    {
        // Null and non-finite values are skipped per series, so the series can hold different
        // counts.
        lock (gate)
            foreach (var (name, value) in Series.Zip(new[] { meters.Cpu, meters.Ram, meters.Disk, meters.Temperature }))
                if (value is { } v && double.IsFinite(v)) samples[name].Add((v, meters.At));
    }

    /// <summary>The aggregates since the last drain, then an empty window; null when nothing was added.</summary>
    public JsonObject? Drain()
    {
        lock (gate)
        {
            var result = new JsonObject();
            foreach (var name in Series)
            {
                var values = samples[name];
                // An empty series is left out of the result rather than sent as zeros.
                if (values.Count == 0) continue;
                // The last value is the last one added, not the one with the latest timestamp.
                var aggregate = new MetricAggregate(values.Count, values.Min(v => v.Value), values.Average(v => v.Value),
                    values.Max(v => v.Value), values[^1].Value, values[^1].At);
                result[name] = JsonSerializer.SerializeToNode(aggregate, AgentTransport.Json);
                values.Clear();
            }
            return result.Count == 0 ? null : result;
        }
    }
}

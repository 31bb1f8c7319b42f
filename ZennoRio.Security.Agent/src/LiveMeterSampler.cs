using System.Text.Json.Nodes;
using ZennoRio.SecurityCheck.Collectors.Inventory;
namespace ZennoRio.Security.Agent;

/// <summary>
/// Samples light endpoint telemetry in a background loop and publishes the latest meters and
/// volumes for readers on other threads. Publishing uses volatile reads and writes. Summary
/// accumulates each successful sample. Combine merges counter meters with a separately chosen
/// temperature.
/// </summary>
public sealed class LiveMeterSampler {
    private Task<JsonObject>? pending;
    private EndpointMeters? meters;
    public MetricWindow Summary { get; } = new();
    public EndpointMeters? Meters => Volatile.Read(ref meters);
    private DisplayVolume[] volumes = [];
    public DisplayVolume[] Volumes => Volatile.Read(ref volumes);

    public static EndpointMeters? Combine(
        EndpointMeters? counters,
        EndpointMeters? sensor,
        DateTimeOffset now
    ) => Combine(counters, sensor, now, null, null);

    public static EndpointMeters? Combine(
        EndpointMeters? counters,
        EndpointMeters? sensor,
        DateTimeOffset now,
        EndpointMeters? live,
        EndpointMeters? inventory
    ) {
        // Without counters there is nothing to merge, so the result is null.
        if (counters == null) return null;
        // Live meters, when given, replace counters as the temperature candidate; all other fields
        // still come from counters.
        EndpointMeters selected = TemperatureFreshness.Select(now, live ?? counters, sensor, inventory);
        return counters with {
            Temperature = TemperatureFreshness.Value(selected, now),
            TemperatureAt = TemperatureFreshness.Time(selected)
        };
    }

    public async Task Run(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            Task<JsonObject>? existing = pending;
            // A read that outlived its wait is not repeated until it completes.
            if (existing == null || existing.IsCompleted) {
                pending = Task.Run(() => LightEndpointTelemetry.Read(null), CancellationToken.None);
                try {
                    // On a 2-second timeout the read keeps running, and the catch below keeps the
                    // previous meters.
                    JsonObject current = await pending.WaitAsync(TimeSpan.FromSeconds(2), ct);
                    AgentCpuTemperatureSnapshot? trusted = AgentCpuTemperatureCache.Read();
                    EndpointMeters? fresh = EndpointDisplayProjection.Meters(current, true);
                    // The cached CPU temperature overrides the telemetry temperature and its time.
                    if (fresh != null && trusted != null)
                        fresh = fresh with { Temperature = trusted.TemperatureC, TemperatureAt = trusted.CollectedAt };
                    if (fresh != null) Summary.Add(fresh);
                    // A sample that projects to no meters clears the published meters.
                    Volatile.Write(ref meters, fresh);
                    Volatile.Write(ref volumes, EndpointDisplayProjection.Volumes(current, true));
                } catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch { }
            }
            // About 5 seconds pass between iterations, plus any wait time.
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
        }
    }
}

/*
 * TelemetryPacketStore keeps a single pending telemetry packet per agent inside an AssessmentStore
 * file. It limits the file to 128 KiB on load and the serialized packet to 96 KiB on save.
 * TelemetryCycle.Tick builds a packet from the heartbeat, optional metrics and any pending health
 * payload, and saves it before uploading. A failed upload therefore resends the same packet,
 * including its packetId, on the next tick. SubmitHealth registers a waiter that Tick completes
 * after a successful upload, and it wakes Delay through a one-permit semaphore. The health and
 * initialHealthAgent fields are shared and are only touched under gate.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;

namespace ZennoRio.Security.Agent;

public interface ITelemetryPacketStore
{
    Task<TelemetryPacketState?> Load(CancellationToken ct);
    Task Save(TelemetryPacketState state, CancellationToken ct);
}

public sealed class TelemetryPacketStore(string path) : ITelemetryPacketStore
{
    private string statePath = path;
    private readonly AssessmentStore protectedStore = new(path);

    public async Task<TelemetryPacketState?> Load(CancellationToken ct)
    {
        // The size check runs before parsing: a file over 131072 bytes is rejected. A missing file
        // skips the check and is left to protectedStore.
        if (File.Exists(statePath) && new FileInfo(statePath).Length > 128L * 1024) throw new InvalidDataException("TELEMETRY_STATE_LIMIT");
        var state = await protectedStore.Load(ct);
        return state is null ? null : new(state.AgentId, state.Pending);
    }

    public Task Save(TelemetryPacketState state, CancellationToken ct)
    {
        if (state.Packet is JsonObject p && Encoding.UTF8.GetByteCount(p.ToJsonString(AgentTransport.Json)) > 96 * 1024)
            throw new InvalidDataException("TELEMETRY_PACKET_LIMIT");
        // Only AgentId and the packet are meaningful here. The other AssessmentState fields are
        // filled with fixed values (DateTimeOffset.MaxValue, null, 0), and Load reads back only
        // AgentId and Pending.
        return protectedStore.Save(new(state.AgentId, DateTimeOffset.MaxValue, null, 0, state.Packet), ct);
    }
}

public sealed class TelemetryCycle(ITelemetryPacketStore store,
    Func<JsonObject> heartbeat, Func<JsonObject?> metrics,
    Func<string,JsonObject,CancellationToken,Task<bool>> upload)
{
    private readonly object gate = new();
    private HealthWaiter? health;
    private string? initialHealthAgent;
    /// <summary>
    /// The maximum count of 1 means Release on a full semaphore would throw SemaphoreFullException,
    /// which is why SubmitHealth checks CurrentCount before releasing.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0,1);

    private static bool Same(JsonObject a, JsonObject b) => JsonNode.DeepEquals(a,b);

    public async Task<bool> SubmitHealth(string id, JsonObject payload, CancellationToken ct)
    {
        HealthWaiter waiter;
        lock (gate)
        {
            var existing = health;
            if (existing is not null)
            {
                // A repeat submission for the same agent with a deep-equal payload joins the
                // existing waiter. A different agent or a different payload is refused while one
                // is pending.
                if (existing.AgentId != id || !Same(existing.Payload, payload)) throw new InvalidOperationException("HEALTH_ALREADY_PENDING");
                waiter = existing;
            }
            else
            {
                // The clone keeps later changes made by the caller out of the packet and out of
                // the comparison. Asynchronous continuations keep TrySetResult, which is called
                // under gate, from running awaiting code inline.
                waiter = new(id, (JsonObject)payload.DeepClone(), new(TaskCreationOptions.RunContinuationsAsynchronously));
                health = waiter;
            }
            // Only a change of agent id triggers a wake, so repeated submissions for the same
            // agent do not shorten Delay again.
            if (initialHealthAgent != id)
            {
                initialHealthAgent = id;
                // Wake an existing loop. Inside its current delay this cannot
                // start a duplicate upload; between attempts it starts at most
                // one. The guarded release avoids accumulating a permit when
                // this race is discovered while no loop is waiting.
                if (wake.CurrentCount == 0)
                    wake.Release();
            }
        }
        // Cancelling ct ends only this caller's wait. The waiter stays registered and can still be
        // completed by Tick.
        return await waiter.Completion.Task.WaitAsync(ct);
    }

    public void LegacyFallback()
    {
        lock (gate) { health?.Completion.TrySetResult(false); health = null; }
    }

    public async Task Delay(TimeSpan interval, CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var sleep = Task.Delay(interval, stop.Token);
        var signalled = wake.WaitAsync(stop.Token);
        // If the wake wins, its permit is consumed. The loser is then cancelled. If ct fires, the
        // cancelled task that finished first rethrows OperationCanceledException.
        var first = await Task.WhenAny(sleep, signalled);
        stop.Cancel();
        await first;
    }

    public async Task<bool> Tick(string id, CancellationToken ct)
    {
        var state = await store.Load(ct);
        if (state?.AgentId != id)
        {
            state = new(id, null);
            lock (gate) if (health is { } old && old.AgentId != id) { old.Completion.TrySetResult(false); health = null; }
        }
        // A packet left over from a failed upload is resent unchanged rather than rebuilt.
        if (state.Packet is null)
        {
            var bundle = new JsonObject
            {
                ["schemaVersion"] = 1,
                ["packetId"] = Guid.NewGuid().ToString(),
                ["heartbeat"] = heartbeat()
            };
            if (metrics() is { } m) bundle["metrics"] = m;
            lock (gate) if (health is { } h && h.AgentId == id) bundle["health"] = h.Payload.DeepClone();
            state = new(id, bundle);
            // Saving before uploading means a failure or restart retries this exact packet.
            await store.Save(state, ct);
        }
        var packet = state.Packet ?? throw new InvalidDataException("TELEMETRY_PACKET_MISSING");
        if (!await upload(id, packet, ct)) return false;
        await store.Save(new(id, null), ct);
        // Health completes only when the packet that was sent carried a payload deep-equal to the
        // pending one. A health payload submitted after this packet was built waits for a later
        // tick.
        lock (gate)
            if (health is { } h && h.AgentId == id && packet["health"] is JsonObject sent && Same(sent, h.Payload))
            {
                health = null;
                h.Completion.TrySetResult(true);
            }
        return true;
    }
    private sealed record HealthWaiter(string AgentId, JsonObject Payload, TaskCompletionSource<bool> Completion);
}

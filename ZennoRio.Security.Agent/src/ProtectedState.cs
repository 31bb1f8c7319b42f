/*
 * Loads and saves a typed agent state by storing its JSON as the pending payload of an
 * AssessmentStore record kept at the same path. Load also accepts a plain JSON file whose first
 * byte is '{' and rewrites it through Save into the store format. Otherwise it reads the store
 * record. Save limits the serialized size to 96 KB and retries transient file errors.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZennoRio.Security.Agent;

public sealed class ProtectedAgentState<T>
{
    private string path;
    private readonly AssessmentStore inner;
    public ProtectedAgentState(string path) { this.path = path; inner = new(this.path); }
    public async Task<T> Load(CancellationToken ct)
    {
        if (!File.Exists(path)) return default;
        // Files over 128 KB are rejected before any bytes are read.
        if (new FileInfo(path).Length > 128 * 1024) throw new InvalidDataException("AGENT_STATE_LIMIT");
        var bytes = await File.ReadAllBytesAsync(path, ct);
        try
        {
            if (bytes.Length > 0 && bytes[0] == (byte)'{')
            {
                var legacy = JsonSerializer.Deserialize<T>(bytes, AgentTransport.Json)
                    ?? throw new InvalidDataException("AGENT_STATE_INVALID");
                // Rewrites the plain JSON into the store format, so later loads take the store
                // path.
                await Save(legacy, ct);
                return legacy;
            }
        }
        finally { Array.Clear(bytes); }
        var assessment = await inner.Load(ct);
        // A missing record or one without a pending payload yields default(T).
        return assessment?.Pending != null
            ? assessment.Pending.Deserialize<T>(AgentTransport.Json)
            : default(T);
    }
    public async Task Save(T state, CancellationToken ct)
    {
        var value = JsonSerializer.SerializeToNode(state, AgentTransport.Json) as JsonObject
            ?? throw new InvalidDataException("AGENT_STATE_INVALID");
        if (System.Text.Encoding.UTF8.GetByteCount(value.ToJsonString(AgentTransport.Json)) > 96 * 1024)
            throw new InvalidDataException("AGENT_STATE_LIMIT");
        // Allows up to five attempts. The first four IO or access failures wait 50, 100, 150 and
        // 200 ms, and the fifth failure propagates.
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Wraps the state as the Pending payload of a record keyed LOCAL_STATE, which Load
                // reads back.
                await inner.Save(new(
                    "LOCAL_STATE",
                    DateTimeOffset.MaxValue,
                    null,
                    0,
                    value), ct);
                return;
            }
            catch (Exception ex) when (attempt < 4 && ex is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(50 * (attempt + 1)), ct);
            }
        }
    }
}

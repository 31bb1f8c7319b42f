/*
 * Stores per-site agent state by serializing the whole SiteState record to JSON and keeping it in
 * the Pending field of an AssessmentState that AssessmentStore saves. Save also copies Binding,
 * NextAttempt, LastSuccess and Failures into the outer record, but Load rebuilds only from
 * Pending.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZennoRio.Security.Agent;

public sealed record SiteState(string Binding,
                               string Revision,
                               string Salt,
                               DateTimeOffset NextAttempt,
                               DateTimeOffset? LastSuccess = null,
                               int Failures                = 0,
                               string? PinnedScope         = null,
                               JsonObject? Pending         = null,
                               DateTimeOffset? LastServiceScan = null,
                               JsonObject? LastSnapshot        = null,
                               string? RuntimeVersion          = null);

public sealed class SiteStore(string path) : ISiteStore
{
    readonly AssessmentStore encrypted = new(path);

    public async Task<SiteState?> Load(CancellationToken ct)
    {
        var state = await encrypted.Load(ct);
        // Returns null when nothing is stored and also when a stored record has no Pending, so
        // callers see both cases as no state.
        return state?.Pending is null
                   ? null
                   : JsonSerializer.Deserialize<SiteState>(state.Pending, AgentTransport.Json);
    }

    /// <summary>
    /// Both directions use AgentTransport.Json, so a property renamed under those options must
    /// still match what was saved earlier.
    /// </summary>
    public Task Save(SiteState s, CancellationToken ct) => encrypted.Save(new AssessmentState(
                                                                              AgentId: s.Binding,
                                                                              NextAttempt: s.NextAttempt,
                                                                              LastSuccess: s.LastSuccess,
                                                                              Failures: s.Failures,
                                                                              Pending: JsonSerializer.SerializeToNode(s, AgentTransport.Json)!.AsObject()), ct);
}

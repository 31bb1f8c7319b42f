/*
 * Defines the agent's operation and diagnostic records. ServiceDiagnostics.Read turns a collected
 * payload of service check results into counts and one status code. VisibleStatus then maps that
 * code to display text and replaces it with STALE when the data is too old.
 */
using System.Text.Json.Nodes;

namespace ZennoRio.Security.Agent;

public sealed record AgentOperationResult(string Operation, string Result, string At, int? HttpStatus = null);
public sealed record AgentDiagnosticSummary(AgentOperationResult? LastApiUploadResult, AgentOperationResult? LastFailedOperation);

public sealed record ServiceDiagnostics(DateTimeOffset At, string Status, int IntervalMinutes, int Configured, int Unavailable, string? ErrorCode = null)
{
    /// <summary>
    /// PAUSED and NOT_CONFIGURED pass through unchanged. Any other status becomes STALE if its
    /// timestamp is in the future or older than the interval plus five minutes; with a 15-minute
    /// interval, data collected 21 minutes ago shows STALE.
    /// </summary>
    public string VisibleStatus(DateTimeOffset now) => AgentStatusLabels.Text(Status is "PAUSED" or "NOT_CONFIGURED" ? Status : At > now || now - At > TimeSpan.FromMinutes(IntervalMinutes + 5) ? "STALE" : Status);
    public static ServiceDiagnostics Read(JsonObject p)
    {
        var results = p["results"]!.AsArray();
        // A result counts as unavailable unless its status is SUCCESS and its availability is
        // AVAILABLE, so entries missing these fields are counted too.
        var unavailable = results.Count(r => r?["status"]?.GetValue<string>() != "SUCCESS" || r?["data"]?["availability"]?.GetValue<string>() != "AVAILABLE");
        var error = p["configurationError"]?.GetValue<string>();
        // Checks are ordered: a missing or false localAllowed wins over a configuration error,
        // which wins over empty results, which wins over any unavailable result.
        var status = p["localAllowed"]?.GetValue<bool>() != true ? "PAUSED" : error is not null ? "FAILED" : results.Count == 0 ? "NOT_CONFIGURED" : unavailable > 0 ? "PARTIAL" : "SUCCESS";
        return new(DateTimeOffset.Parse(p["collectedAt"]!.GetValue<string>()), status, p["intervalMinutes"]!.GetValue<int>(), results.Count, unavailable, error);
    }
}

/*
 * Turns a service-check JSON payload into a diagnostic snapshot and maps status codes to display
 * text. ServiceDiagnostics.Read derives one status, VisibleStatus may replace it with STALE by
 * age, and AgentStatusLabels.Text converts the final code to a label.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
namespace ZennoRio.Security.Agent;
/// <summary>Describes the outcome of an operation.</summary>
public sealed record AgentOperationResult(string Operation, string Result,
    string At, int? HttpStatus = null);
/// <summary>Last upload result and last failed operation.</summary>
public sealed record AgentDiagnosticSummary(AgentOperationResult LastApiUploadResult,
    AgentOperationResult LastFailedOperation);
public sealed record ServiceDiagnostics(DateTimeOffset At, string Status,
    int IntervalMinutes, int Configured, int Unavailable, string ErrorCode = null)
{
    /// <summary>
    /// PAUSED and NOT_CONFIGURED pass through; any other status becomes STALE if collectedAt is in
    /// the future or older than the interval plus five minutes, e.g. interval 15 and age 21
    /// minutes.
    /// </summary>
    public string VisibleStatus(DateTimeOffset now) =>
        AgentStatusLabels.Text(Status is "PAUSED" or "NOT_CONFIGURED" ? Status :
        At > now || now - At > TimeSpan.FromMinutes(IntervalMinutes + 5) ? "STALE" : Status);
    public static ServiceDiagnostics Read(JsonObject p)
    {
        var results = p["results"].AsArray();
        // A result is unavailable unless its status is SUCCESS and its availability is AVAILABLE,
        // so missing fields or null entries count.
        var unavailable = results.Count(r => r?["status"]?.GetValue<string>() != "SUCCESS" ||
            r?["data"]?["availability"]?.GetValue<string>() != "AVAILABLE");
        var error = p["configurationError"]?.GetValue<string>();
        // Precedence: localAllowed not true, including missing, gives PAUSED, then a configuration
        // error FAILED, empty results NOT_CONFIGURED, any unavailable PARTIAL, else SUCCESS.
        return new ServiceDiagnostics(DateTimeOffset.Parse(p["collectedAt"].GetValue<string>()),
            p["localAllowed"]?.GetValue<bool>() != true ? "PAUSED" :
                error != null ? "FAILED" : results.Count == 0 ? "NOT_CONFIGURED" :
                unavailable > 0 ? "PARTIAL" : "SUCCESS",
            p["intervalMinutes"].GetValue<int>(), results.Count, unavailable, error);
    }
}
public static class AgentStatusLabels
{
    /// <summary>
    /// Unlisted codes get a generic prefix plus the raw code.
    /// </summary>
    public static string Text(string value) => value switch
    {
        "PASS" or "SUCCESS" => "Provera završena", "ACCEPTED" => "Cloud je prihvatio podatke",
        "PARTIAL" => "Delimični podaci · potrebna provera", "FAILED" => "Provera nije uspela",
        "UNSUPPORTED" => "Nije podržano", "NOT_CONFIGURED" => "Nije konfigurisano",
        "PAUSED" => "Lokalno isključeno", "STALE" => "Podaci su zastareli",
        "NOT_COLLECTED" or "UNKNOWN" or null => "Nema potvrđenih podataka",
        "BLOCKED_SCOPE" or "SCOPE_UNAVAILABLE" => "Nema odobrenog mrežnog opsega",
        "TIMEOUT" => "Isteklo vreme provere", "CONFIG_INVALID" => "Podešavanja nisu ispravna",
        "COLLECTION_ERROR" => "Greška prikupljanja podataka", "NETWORK_SERVICES" => "Provere mrežnih servisa",
        "COMPLETED" => "Provera završena", "HEARTBEAT" => "Kontakt sa Cloud-om",
        "INVENTORY" => "Inventar računara", "HEALTH" => "Stanje računara",
        _ => "Potrebna provera · " + value
    };
}

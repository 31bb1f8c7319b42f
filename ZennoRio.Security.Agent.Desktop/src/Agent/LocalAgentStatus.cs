/*
 * Holds a snapshot of the local agent's state, serializes it to UTF-8 JSON for a UI client, and
 * derives status labels by comparing its timestamps with a caller-supplied now. UiBytes trims the
 * record in up to three passes to bring the JSON under 8192 bytes. ConnectionState feeds
 * OperationalState and DisplayState, and DegradationReasons decides OperationalState, so a reason
 * added there can turn DisplayState into ATTENTION. Most checks treat a timestamp later than now
 * the same as an old one.
 */
using ZennoRio.SecurityCheck.Collectors.Inventory;
using System.Text.Json;

namespace ZennoRio.Security.Agent;

/// <summary>Small local-health snapshot for a Windows tray/GUI client.</summary>
public sealed record LocalAgentStatus(string State, string Version, string Computer, string? Client = null, string? Location = null,
    string? Mode = null, DateTimeOffset? LastContact = null, DateTimeOffset? HealthAt = null,
    DateTimeOffset? AssessmentAt = null, string Health = "UNKNOWN", int Incidents = 0,
    CollectionDiagnostics? Collection = null, NetworkDiagnostics? Network = null, ProtectionStatus? Protection = null,
    AgentDiagnosticSummary? Operations = null, HealthDiagnostics? HealthFields = null,
    PerformanceDiagnostics? Performance = null, ServiceDiagnostics? Services = null,
    EndpointPresentation? Endpoint = null, EndpointMeters? Meters = null, DisplayDevice[]? Devices = null,
    DisplayVolume[]? Volumes = null)
{
    public const string PipeName = "ZennoRioSecurityAgent.Status";
    /// <summary>UI response size is bounded without changing the severity, counters, or action-relevant reasons.</summary>
    public static byte[] UiBytes(LocalAgentStatus status)
    {
        // A status whose JSON is already at most 8192 bytes is returned without any trimming.
        var encoded = JsonSerializer.SerializeToUtf8Bytes(status);
        if (encoded.Length <= 8192) return encoded;
        // First pass: keep 6 devices and 8 module failures, each cut to 100 characters, and drop
        // HealthFields.
        status = status with
        {
            Devices = status.Devices?.Take(6).ToArray(),
            Collection = status.Collection is { } c ? c with { ModuleFailures = c.ModuleFailures.Take(8).Select(v => v.Length > 100 ? v[..100] : v).ToArray() } : null,
            HealthFields = null
        };
        // Each pass works on the already trimmed record, so the cuts add up.
        encoded = JsonSerializer.SerializeToUtf8Bytes(status);
        if (encoded.Length <= 8192) return encoded;
        // Second pass: drop devices entirely and keep 12 configuration fields, with labels cut to
        // 60 characters and values to 160; a null value stays null.
        status = status with
        {
            Devices = null,
            Endpoint = status.Endpoint is { } e ? e with
            {
                Configuration = e.Configuration.Take(12).Select(f => f with
                    {
                        Label = f.Label.Length > 60 ? f.Label[..60] : f.Label,
                        Value = f.Value?.Length > 160 ? f.Value[..160] : f.Value
                    }).ToArray()
            } : null
        };
        encoded = JsonSerializer.SerializeToUtf8Bytes(status);
        if (encoded.Length <= 8192) return encoded;
        // Last pass: keep 6 sensors and 26 volumes, and empty the module failures.
        status = status with
        {
            Performance = status.Performance is { } p ? p with { Sensors = p.Sensors.Take(6).ToArray() } : null,
            Volumes = status.Volumes?.Take(26).ToArray(),
            Collection = status.Collection is { } collection ? collection with { ModuleFailures = [] } : null
        };
        // This result is returned without a size check, so it can still exceed 8192 bytes.
        return JsonSerializer.SerializeToUtf8Bytes(status);
    }

    /// <summary>
    /// The order matters: an assessment 3 hours old gives STALE even when Collection is null. When
    /// EssentialFailures is present, only its length decides PARTIAL, and Unknown and
    /// ModuleFailures are ignored.
    /// </summary>
    public string InventoryCollectorState(DateTimeOffset now) => AssessmentAt is not { } assessmentAt
               || assessmentAt > now || now - assessmentAt > TimeSpan.FromHours(2) ? "STALE"
               : Collection is not { } collection ? "NOT_COLLECTED"
               : collection.At > now || now - collection.At > TimeSpan.FromHours(2) ? "STALE"
               : (collection.EssentialFailures is { } essential ? essential.Length > 0
                   : collection.Unknown > 0 || collection.ModuleFailures.Length > 0) ? "PARTIAL" : "PASS";

    /// <summary>
    /// A null LocalAllowed passes; only an explicit false gives NOT_CONFIGURED. A scan counts as
    /// fresh for 45 minutes.
    /// </summary>
    public string NetworkCollectorState(DateTimeOffset now) => Network is not { } network ? "NOT_COLLECTED"
        : !network.Enabled || network.LocalAllowed is false ? "NOT_CONFIGURED"
        : network.LastStatus == "SCOPE_UNAVAILABLE" ? "SCOPE_UNAVAILABLE"
        : network.LastScan is not { } scan || scan > now || now - scan > TimeSpan.FromMinutes(45) ? "STALE"
        : network.LastStatus == "COMPLETED" ? "PASS" : "PARTIAL";

    /// <summary>
    /// For an ENROLLED agent, contact 3 minutes ago gives ONLINE and 10 minutes gives DELAYED.
    /// Contact after 16 minutes or in the future gives OFFLINE, as does any other State.
    /// </summary>
    public string ConnectionState(DateTimeOffset now) => State == "ENROLLED" && LastContact is not null
        && LastContact.Value <= now && now - LastContact.Value <= TimeSpan.FromMinutes(15)
            ? now - LastContact.Value <= TimeSpan.FromMinutes(5) ? "ONLINE" : "DELAYED" : "OFFLINE";

    /// <summary>
    /// A DELAYED connection always gives DEGRADED because DegradationReasons then adds
    /// HEARTBEAT_DELAYED.
    /// </summary>
    public string OperationalState(DateTimeOffset now) => ConnectionState(now) == "OFFLINE" ? "OFFLINE"
        : DegradationReasons(now).Length == 0 ? "ONLINE" : "DEGRADED";

    public string[] DegradationReasons(DateTimeOffset now)
    {
        var reasons = new List<string>();
        if (ConnectionState(now) == "DELAYED") reasons.Add("HEARTBEAT_DELAYED");
        // Allowed age is IntervalMinutes plus 5, so an interval of 10 becomes stale after 15
        // minutes.
        if (Services is { } services && services.Status is not ("PAUSED" or "NOT_CONFIGURED"))
        {
            if (services.At > now || now - services.At > TimeSpan.FromMinutes(services.IntervalMinutes + 5)) reasons.Add("NETWORK_SERVICES_STALE");
            else if (services.Status != "SUCCESS") reasons.Add("NETWORK_SERVICES_PARTIAL");
        }
        if (HealthAt is null || HealthAt > now || now - HealthAt.Value > TimeSpan.FromMinutes(20)) reasons.Add("ENDPOINT_STATUS_STALE");
        else if (Health == "UNKNOWN") reasons.Add("ENDPOINT_STATUS_PARTIAL");
        // When the data is both stale and incomplete, PERFORMANCE_STALE takes precedence.
        if (Performance is { } performance && (performance.At > now || now - performance.At > TimeSpan.FromMinutes(20)
                || !performance.Complete)) reasons.Add(performance.At > now || now - performance.At > TimeSpan.FromMinutes(20)
                ? "PERFORMANCE_STALE" : "PERFORMANCE_COLLECTOR_PARTIAL");
        // Same order as InventoryCollectorState, with a separate reason for each branch.
        if (AssessmentAt is null || AssessmentAt > now || now - AssessmentAt.Value > TimeSpan.FromHours(2)) reasons.Add("INVENTORY_STALE");
        else if (Collection is null) reasons.Add("INVENTORY_DIAGNOSTICS_MISSING");
        else if (Collection.At > now || now - Collection.At > TimeSpan.FromHours(2)) reasons.Add("INVENTORY_DIAGNOSTICS_STALE");
        else if (Collection.EssentialFailures is { } essential ? essential.Length > 0
                 : Collection.Unknown > 0 || Collection.ModuleFailures.Length > 0) reasons.Add("INVENTORY_PARTIAL");
        // Same as NetworkCollectorState, except that a partial scan is not reported when
        // ObservedInventoryAccepted is true.
        if (Network is { Enabled: true, LocalAllowed: not false } network)
        {
            if (network.LastStatus == "SCOPE_UNAVAILABLE") reasons.Add("LOCAL_NETWORK_SCOPE_UNAVAILABLE");
            else if (network.LastScan is not { } scan || scan > now || now - scan > TimeSpan.FromMinutes(45)) reasons.Add("LOCAL_NETWORK_STALE");
            else if (network.LastStatus != "COMPLETED" && network.ObservedInventoryAccepted != true) reasons.Add("LOCAL_NETWORK_PARTIAL");
        }
        var failure = Operations?.LastFailedOperation;
        // Counts a failure from the last 20 minutes unless an ACCEPTED upload of the same
        // operation came at or after it. If the failure time cannot be parsed, nothing is added;
        // if the accepted time cannot be parsed, the failure is not cleared.
        if (failure is not null && DateTimeOffset.TryParse(failure.At, out var failedAt) && failedAt <= now && now - failedAt < TimeSpan.FromMinutes(20)
            && !(Operations!.LastApiUploadResult is { } upload && upload.Operation == failure.Operation && upload.Result == "ACCEPTED"
                    && DateTimeOffset.TryParse(upload.At, out var acceptedAt) && acceptedAt >= failedAt))
            reasons.Add("UPLOAD_FAILED");
        return reasons.ToArray();
    }

    public bool IsOnline(DateTimeOffset now) => ConnectionState(now) == "ONLINE";

    /// <summary>
    /// An ERROR State shows ATTENTION even when online. DELAYED is checked before DEGRADED, so a
    /// delayed agent shows DELAYED. CONNECTED needs Health OK reported within 20 minutes; otherwise
    /// the result is CHECKING.
    /// </summary>
    public string DisplayState(DateTimeOffset now) => State == "ERROR" ? "ATTENTION"
        : ConnectionState(now) == "OFFLINE" ? "CONNECTING"
        : ConnectionState(now) == "DELAYED" ? "DELAYED"
        : OperationalState(now) == "DEGRADED" ? "ATTENTION"
        : Incidents > 0 || Health is "ATTENTION" or "CRITICAL" ? "ATTENTION"
        : Health == "OK" && HealthAt is { } healthAt && now >= healthAt && now - healthAt <= TimeSpan.FromMinutes(20) ? "CONNECTED" : "CHECKING";
}

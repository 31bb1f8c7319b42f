/*
 * Holds one snapshot of the local agent's status and turns it into UTF-8 JSON that is cut down in
 * stages to fit an 8192-byte budget. It also turns the snapshot's timestamps into state strings,
 * measured against a `now` the caller passes in. Every freshness check treats a timestamp later
 * than `now` as stale, the same as one that is too old. ConnectionState feeds OperationalState and
 * DisplayState, and DegradationReasons decides whether OperationalState is ONLINE or DEGRADED.
 */
using System.Net.Sockets;
using System.Text.Json;
using ZennoRio.SecurityCheck.Collectors.Inventory;

namespace ZennoRio.Security.Agent;

/// <summary>
/// Only State, Version and Computer are required. Every other member defaults to null, zero or
/// "UNKNOWN", so a missing section reads as not collected rather than failed.
/// </summary>
public sealed record LocalAgentStatus(string State, string Version, string Computer, string? Client = null, string? Location = null, string? Mode = null,
    DateTimeOffset? LastContact = null, DateTimeOffset? HealthAt = null, DateTimeOffset? AssessmentAt = null, string Health = "UNKNOWN", int Incidents = 0,
    CollectionDiagnostics? Collection = null, NetworkDiagnostics? Network = null, ProtectionStatus? Protection = null,
    AgentDiagnosticSummary? Operations = null, HealthDiagnostics? HealthFields = null, PerformanceDiagnostics? Performance = null,
    ServiceDiagnostics? Services = null, EndpointPresentation? Endpoint = null, EndpointMeters? Meters = null,
    DisplayDevice[]? Devices = null, DisplayVolume[]? Volumes = null)
{
    public const string PipeName = "ZennoRioSecurityAgent.Status";

    // The payload is trimmed step by step until it fits the 8 KB pipe frame.
    public static byte[] UiBytes(LocalAgentStatus status)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(status);
        if (bytes.Length <= 8192)
        {
            return bytes;
        }

        CollectionDiagnostics? collection = status.Collection;
        // Stage one keeps six devices and eight module failures, each cut to 100 characters, and
        // drops HealthFields. `with` builds a copy, and reassigning the parameter leaves the
        // caller's record untouched.
        LocalAgentStatus slim = status with
        {
            Devices = status.Devices?.Take(6).ToArray(),
            Collection = collection is null ? null
                : collection with { ModuleFailures = collection.ModuleFailures.Take(8).Select(v => v.Length > 100 ? v[..100] : v).ToArray() },
            HealthFields = null,
        };
        status = slim;
        bytes = JsonSerializer.SerializeToUtf8Bytes(status);
        if (bytes.Length <= 8192)
        {
            return bytes;
        }

        EndpointPresentation? endpoint = status.Endpoint;
        // Stage two starts from the slim copy, so its cuts carry over. It drops devices and keeps
        // 12 configuration entries, with labels cut to 60 and values to 160 characters. A null
        // Value stays null because `null > 160` is false.
        LocalAgentStatus medium = status with
        {
            Devices = null,
            Endpoint = endpoint is null ? null
                : endpoint with { Configuration = endpoint.Configuration.Take(12).Select(f => f with { Label = f.Label.Length > 60 ? f.Label[..60] : f.Label, Value = f.Value?.Length > 160 ? f.Value[..160] : f.Value }).ToArray() },
        };
        status = medium;
        bytes = JsonSerializer.SerializeToUtf8Bytes(status);
        if (bytes.Length <= 8192)
        {
            return bytes;
        }

        PerformanceDiagnostics? performance = status.Performance;
        CollectionDiagnostics? compactCollection = status.Collection;
        // Stage three keeps six sensors and 26 volumes and empties the module failures.
        LocalAgentStatus compact = status with
        {
            Performance = performance is null ? null : performance with { Sensors = performance.Sensors.Take(6).ToArray() },
            Volumes = status.Volumes?.Take(26).ToArray(),
            Collection = compactCollection is null ? null : compactCollection with { ModuleFailures = [] },
        };
        status = compact;
        // This result is returned whatever its size, so the payload can still exceed 8192 bytes.
        return JsonSerializer.SerializeToUtf8Bytes(status);
    }

    public string InventoryCollectorState(DateTimeOffset now)
    {
        // A stale or clock-ahead assessment timestamp reports STALE; only a recent assessment's own diagnostics count.
        if (AssessmentAt is not DateTimeOffset assessment || assessment > now || now - assessment > TimeSpan.FromHours(2))
        {
            return "STALE";
        }

        // A non-null EssentialFailures decides the result alone. An empty array gives PASS even
        // when Unknown is 3. Only when it is null do Unknown or ModuleFailures make the result
        // PARTIAL.
        return Collection is not { } diagnostics
            ? "NOT_COLLECTED"
            : diagnostics.At > now || now - diagnostics.At > TimeSpan.FromHours(2)
                ? "STALE"
                : (diagnostics.EssentialFailures is { } essential ? essential.Length > 0 : diagnostics.Unknown > 0 || diagnostics.ModuleFailures.Length > 0)
                    ? "PARTIAL" : "PASS";
    }

    public string NetworkCollectorState(DateTimeOffset now)
    {
        if (Network is not { } network)
        {
            return "NOT_COLLECTED";
        }

        if (!network.Enabled)
        {
            return "NOT_CONFIGURED";
        }

        // Only an explicit false blocks here; a null LocalAllowed counts as allowed.
        if (network.LocalAllowed is false)
        {
            return "NOT_CONFIGURED";
        }

        if (network.LastStatus == "SCOPE_UNAVAILABLE")
        {
            return "SCOPE_UNAVAILABLE";
        }

        // A scan 30 minutes old with status COMPLETED gives PASS. At 50 minutes it gives STALE,
        // whatever the status.
        return network.LastScan is not { } scan || scan > now || now - scan > TimeSpan.FromMinutes(45)
            ? "STALE"
            : network.LastStatus != "COMPLETED"
                ? "PARTIAL"
                : "PASS";
    }

    /// <summary>
    /// Needs ENROLLED and a contact no later than now. A contact 3 minutes old gives ONLINE, 7
    /// minutes gives DELAYED, and 16 minutes gives OFFLINE.
    /// </summary>
    public string ConnectionState(DateTimeOffset now) => State == "ENROLLED" && LastContact is { } at && at <= now && now - at <= TimeSpan.FromMinutes(15)
        ? now - at > TimeSpan.FromMinutes(5) ? "DELAYED" : "ONLINE"
        : "OFFLINE";
    /// <summary>
    /// A DELAYED connection always adds HEARTBEAT_DELAYED, so here it becomes DEGRADED, never
    /// ONLINE.
    /// </summary>
    public string OperationalState(DateTimeOffset now) => ConnectionState(now) == "OFFLINE" ? "OFFLINE" : DegradationReasons(now).Length == 0 ? "ONLINE" : "DEGRADED";
    public string[] DegradationReasons(DateTimeOffset now)
    {
        List<string> reasons = [];
        if (ConnectionState(now) == "DELAYED")
        {
            reasons.Add("HEARTBEAT_DELAYED");
        }

        // Paused or unconfigured services are skipped. The stale limit follows the service's own
        // interval, so a 10-minute interval allows 15 minutes.
        if (Services is { } services && services.Status is not ("PAUSED" or "NOT_CONFIGURED"))
        {
            if (services.At > now || now - services.At > TimeSpan.FromMinutes(services.IntervalMinutes + 5))
            {
                reasons.Add("NETWORK_SERVICES_STALE");
            }
            else if (services.Status != "SUCCESS")
            {
                reasons.Add("NETWORK_SERVICES_PARTIAL");
            }
        }

        if (HealthAt is not { } healthAt || healthAt > now || now - healthAt > TimeSpan.FromMinutes(20))
        {
            reasons.Add("ENDPOINT_STATUS_STALE");
        }
        else if (Health == "UNKNOWN")
        {
            reasons.Add("ENDPOINT_STATUS_PARTIAL");
        }

        // A missing Performance section adds no reason, unlike a missing HealthAt.
        if (Performance is { } runtime)
        {
            if (runtime.At > now || now - runtime.At > TimeSpan.FromMinutes(20))
            {
                reasons.Add("PERFORMANCE_STALE");
            }
            else if (!runtime.Complete)
            {
                reasons.Add("PERFORMANCE_COLLECTOR_PARTIAL");
            }
        }

        // Uses the same rules as InventoryCollectorState but reports which step failed.
        if (AssessmentAt is not { } assessmentAt || assessmentAt > now || now - assessmentAt > TimeSpan.FromHours(2))
        {
            reasons.Add("INVENTORY_STALE");
        }
        else if (Collection is null)
        {
            reasons.Add("INVENTORY_DIAGNOSTICS_MISSING");
        }
        else if (Collection.At > now || now - Collection.At > TimeSpan.FromHours(2))
        {
            reasons.Add("INVENTORY_DIAGNOSTICS_STALE");
        }
        else if (Collection.EssentialFailures is { } essential ? essential.Length > 0 : Collection.Unknown > 0 || Collection.ModuleFailures.Length > 0)
        {
            reasons.Add("INVENTORY_PARTIAL");
        }

        // Same gate as NetworkCollectorState. However, a non-COMPLETED scan is not flagged when
        // ObservedInventoryAccepted is true, while NetworkCollectorState still reports PARTIAL.
        if (Network is { Enabled: true, LocalAllowed: not false })
        {
            if (Network.LastStatus == "SCOPE_UNAVAILABLE")
            {
                reasons.Add("LOCAL_NETWORK_SCOPE_UNAVAILABLE");
            }
            else if (Network.LastScan is not { } networkScan || networkScan > now || now - networkScan > TimeSpan.FromMinutes(45))
            {
                reasons.Add("LOCAL_NETWORK_STALE");
            }
            else if (Network.LastStatus != "COMPLETED" && Network.ObservedInventoryAccepted != true)
            {
                reasons.Add("LOCAL_NETWORK_PARTIAL");
            }
        }

        AgentOperationResult? failed = Operations?.LastFailedOperation;
        // A failure older than 20 minutes, or one whose time does not parse, is ignored.
        if (failed is not null && DateTimeOffset.TryParse(failed.At, out DateTimeOffset failedAt) && failedAt <= now && now - failedAt < TimeSpan.FromMinutes(20))
        {
            AgentOperationResult? success = Operations?.LastApiUploadResult;
            // The failure is cleared only by an ACCEPTED upload of the same operation at or after
            // it. For example, a failure at 10:00 and an accepted retry at 10:05 add nothing. A
            // success time that does not parse keeps the reason.
            if (success is null || success.Operation != failed.Operation || success.Result != "ACCEPTED"
                || !DateTimeOffset.TryParse(success.At, out DateTimeOffset successAt) || successAt < failedAt)
            {
                reasons.Add("UPLOAD_FAILED");
            }
        }

        // Reasons appear in the order of the checks above.
        return [.. reasons];
    }
    public bool IsOnline(DateTimeOffset now) => ConnectionState(now) == "ONLINE";
    /// <summary>
    /// Checks run in order: ERROR, then OFFLINE, then DELAYED, then degradation, incidents or bad
    /// health. CONNECTED also needs an OK health result no more than 20 minutes old; anything else
    /// falls through to CHECKING.
    /// </summary>
    public string DisplayState(DateTimeOffset now) => State == "ERROR" ? "ATTENTION"
        : ConnectionState(now) == "OFFLINE" ? "CONNECTING"
        : ConnectionState(now) == "DELAYED" ? "DELAYED"
        : OperationalState(now) == "DEGRADED" || Incidents > 0 || Health is "ATTENTION" or "CRITICAL" ? "ATTENTION"
        : Health == "OK" && HealthAt is { } outcome && now >= outcome && now - outcome <= TimeSpan.FromMinutes(20) ? "CONNECTED"
        : "CHECKING";
}

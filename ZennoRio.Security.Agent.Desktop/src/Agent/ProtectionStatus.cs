/*
 * Reads protection states from a monitoring JSON element and decides when a stored state may still
 * be shown. Plain records alongside it carry timestamped collection, health, sensor and
 * performance diagnostics. Read builds a ProtectionStatus from five keys of a protection object,
 * and Visible masks stale readings.
 */
using System.Text.Json;

namespace ZennoRio.Security.Agent;

/// <summary>The five protection states; any value other than OK, ATTENTION or CRITICAL reads as UNKNOWN.</summary>
public sealed record ProtectionStatus(string Antivirus, string Firewall, string Encryption, string Backup, string WindowsUpdate)
{
    public string Visible(string value, DateTimeOffset? at, DateTimeOffset now)
    {
        // Example: at 10:00 and now 10:20 is exactly 20 minutes and keeps the value; 10:21, a null
        // timestamp or a future one gives UNKNOWN.
        if (at is { } t && now >= t && (now - t) <= TimeSpan.FromMinutes(20) && (value == "OK" || value == "ATTENTION" || value == "CRITICAL"))
        {
            return value;
        }

        return "UNKNOWN";
    }

    public static ProtectionStatus? Read(JsonElement monitoring)
    {
        // A missing or non-object protection entry yields null instead of an all-UNKNOWN status,
        // so callers can tell absent data apart.
        if (!monitoring.TryGetProperty("protection", out var prot) || prot.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string State(string key)
        {
            if (!prot.TryGetProperty(key, out var e) || e.ValueKind != JsonValueKind.String)
            {
                return "UNKNOWN";
            }

            var s = e.GetString();
            return s is "OK" or "ATTENTION" or "CRITICAL" ? e.GetString()! : "UNKNOWN";
        }

        return new ProtectionStatus(State("ANTIVIRUS"), State("FIREWALL"), State("ENCRYPTION"), State("BACKUP"), State("WINDOWS_UPDATE"));
    }
}

public sealed record CollectionDiagnostics(
    DateTimeOffset At,
    int Observed,
    int Unknown,
    int NotApplicable,
    string[] ModuleFailures,
    string[]? EssentialFailures = null);

public sealed record HealthDiagnostics(DateTimeOffset At, IReadOnlyDictionary<string, string> Fields);

public sealed record SensorCollectorDiagnostics(string Source, string Status, string? ErrorCode, DateTimeOffset At);

public sealed record PerformanceDiagnostics(
    DateTimeOffset At,
    string NativeStatus,
    SensorCollectorDiagnostics[] Sensors,
    bool? CpuTemperatureAvailable = null)
{
    /// <summary>
    /// An available CPU temperature outweighs failed or partial sensors; otherwise any such sensor
    /// makes this false, and a non-SUCCESS native status always does.
    /// </summary>
    public bool Complete => NativeStatus == "SUCCESS" &&
        (CpuTemperatureAvailable == true ||
        !Sensors.Any(s => s.Status is "FAILED" or "PARTIAL"));
}

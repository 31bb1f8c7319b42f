/*
 * Records carrying agent diagnostics: protection statuses read from a monitoring JSON object,
 * collection counts and module failures, health fields, per-sensor results and a performance
 * completeness check. Protection values other than OK, ATTENTION and CRITICAL become UNKNOWN both
 * when read and when shown.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace ZennoRio.Security.Agent;

public sealed record ProtectionStatus(string Antivirus, string Firewall, string Encryption, string Backup, string WindowsUpdate)
{
    /// <summary>
    /// Passes the value through only when its timestamp is neither in the future nor more than 20
    /// minutes old; for example, a reading taken 21 minutes before now shows as UNKNOWN.
    /// </summary>
    public string Visible(string value, DateTimeOffset? at, DateTimeOffset now) =>
        at is not null && now >= at && now - at <= TimeSpan.FromMinutes(20) && value is "OK" or "ATTENTION" or "CRITICAL"
            ? value
            : "UNKNOWN";

    public static ProtectionStatus? Read(System.Text.Json.JsonElement monitoring)
    {
        // A missing or non-object "protection" property yields null rather than a record of
        // UNKNOWN values.
        if (!monitoring.TryGetProperty("protection", out var p) || p.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        static string Read(string name, System.Text.Json.JsonElement root) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String && value.GetString() is "OK" or "ATTENTION" or "CRITICAL"
                ? value.GetString()!
                : "UNKNOWN";
        return new(Read("ANTIVIRUS", p), Read("FIREWALL", p), Read("ENCRYPTION", p), Read("BACKUP", p), Read("WINDOWS_UPDATE", p));
    }
}

public sealed record CollectionDiagnostics(DateTimeOffset At, int Observed, int Unknown, int NotApplicable, string[] ModuleFailures, string[]? EssentialFailures = null);

public sealed record HealthDiagnostics(DateTimeOffset At, IReadOnlyDictionary<string, string> Fields);

public sealed record SensorCollectorDiagnostics(string Source, string Status, string? ErrorCode, DateTimeOffset At);

public sealed record PerformanceDiagnostics(DateTimeOffset At, string NativeStatus, SensorCollectorDiagnostics[] Sensors, bool? CpuTemperatureAvailable = null)
{
    /// <summary>
    /// Requires native SUCCESS; a FAILED or PARTIAL sensor is tolerated only when CPU temperature
    /// is explicitly true, since null counts as unavailable.
    /// </summary>
    public bool Complete => NativeStatus == "SUCCESS"
        && (CpuTemperatureAvailable is true || !Sensors.Any(s => s.Status is "FAILED" or "PARTIAL"));
}

/*
 * Appends diagnostic outcome events as one JSON object per line to a file under the common
 * application data folder. Record silently drops any event whose component, operation, result,
 * reason or body hash is outside its fixed allowlist. It serializes writes and rotation under a
 * single lock and swallows every write failure.
 */
using System.Linq;
using System.Text.Json;

namespace ZennoRio.Security.Agent;

static class AgentDiagnosticEvents
{
    static readonly object Gate = new();
    static readonly string PathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZennoRio", "SecurityAgent", "agent-diagnostics.jsonl");
    public static string OutcomeContractForTesting(string component,string operation,string result,int? status=null,int? durationMs=null,string? bodyHash=null,string? reason=null)
    {
        var now=DateTimeOffset.UtcNow;
        // Success results map to INFO, SERVICE_FAILED to ERROR, and every other result to WARN.
        var level=result=="SENT" || result=="ACCEPTED" || result=="COLLECTED" || result=="STARTED" || result=="STOPPED" || result=="SUCCESS"?"INFO":result=="SERVICE_FAILED"?"ERROR":"WARN";
        // A non-success result with no reason reuses the result as the reason, so HTTP_ERROR alone
        // is written with reason HTTP_ERROR.
        return JsonSerializer.Serialize(new{eventAtUtc=now,level,component,operation,result,durationMs,reason=reason??(result is "ACCEPTED" or "COLLECTED" or "SENT" or "STARTED" or "STOPPED" or "SUCCESS"?null:result),status,bodyHash});
    }
    public static void Record(string component, string operation, string result, int? status = null, int? durationMs = null, string? bodyHash = null, string? reason = null)
    {
        // Each of these allowlist checks returns without writing anything, so an unlisted value
        // drops the whole event.
        if (component is not ("AgentTransport" or "EndpointCollector" or "NetworkCollector" or "AgentService" or "SensorCollector" or "NetworkServices" or "WindowsInventory")) return;
        if (operation is not ("HEARTBEAT" or "INVENTORY" or "HEALTH" or "LOCAL_NETWORK" or "CPU_TELEMETRY" or "LHM_TELEMETRY" or "AMD_TELEMETRY" or "SERVICE" or "NVIDIA_TELEMETRY" or "INTEL_TELEMETRY" or "NETWORK_SERVICES" or "IDENTITY" or "OPERATING_SYSTEM" or "HARDWARE" or "NETWORK_ADAPTERS" or "SECURITY")) return;
        if (result is not ("ACCEPTED" or "COLLECTED" or "SENT" or "HTTP_ERROR" or "TRANSPORT_ERROR" or "COLLECTION_FAILED" or "PARTIAL" or "STARTED" or "STOPPED" or "SUCCESS" or "FAILED" or "OPTIONAL_PAYLOAD_OVER_LIMIT" or "SERVICE_FAILED" or "NOT_CONFIGURED" or "SCHEDULE_INVALID" or "UNSUPPORTED" or "PAYLOAD_OVER_LIMIT" or "PAUSED")) return;
        if (reason is not null and not ("SENSORS_UNAVAILABLE" or "PERMISSION_REQUIRED" or "SENSOR_VALUES_UNAVAILABLE" or "SENSOR_PROVIDER_FAILED" or "PROVIDER_UNAVAILABLE" or "COLLECTION_ERROR" or "NOT_SUPPORTED" or "TIMEOUT" or "CANCELLED")) return;
        // The hash must be exactly 64 hexadecimal characters, or the event is dropped.
        if (bodyHash is not null && (bodyHash.Length != 64 || bodyHash.Any(c => !Uri.IsHexDigit(c)))) return;
        try
        {
            // The lock keeps the rotation check, the renames and the append from interleaving
            // between threads in this process.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
                // Past 1,048,576 bytes, .1 overwrites .2 and the live file becomes .1, keeping at
                // most two rotated files.
                if (File.Exists(PathName) && new FileInfo(PathName).Length > 1048576)
                {
                    if (File.Exists(PathName + ".1")) File.Move(PathName + ".1", PathName + ".2", true);
                    File.Move(PathName, PathName + ".1", true);
                }
                File.AppendAllText(PathName, OutcomeContractForTesting(component, operation, result, status, durationMs, bodyHash, reason) + Environment.NewLine);
            }
        }
        catch { }
    }
}

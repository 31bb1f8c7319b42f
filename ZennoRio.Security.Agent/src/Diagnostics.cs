/*
 * Prints a read-only health report for the local agent to the console, then a JSON summary. Run
 * gathers several separate pieces of evidence: the Windows service status, an installed product
 * version from the registry, the tray autostart entry, the updater task through the Task Scheduler
 * COM API, and a status snapshot read from a named pipe. Each probe has its own empty catch, so a
 * failing probe leaves its value at "UNKNOWN", or the snapshot null, and the report still prints.
 * The snapshot may be null, and it is passed to the helper methods, which map a missing snapshot
 * to "UNKNOWN", "OFFLINE" or "SERVICE_UNAVAILABLE".
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;

namespace ZennoRio.Security.Agent;

public static class Diagnostics
{
    /// <summary>
    /// A null snapshot gives "UNKNOWN"; otherwise the snapshot's own collector state for the given
    /// time is returned.
    /// </summary>
    public static string EndpointInventoryStatus(LocalAgentStatus? s, DateTimeOffset now)
    {
        return s?.InventoryCollectorState(now) ?? "UNKNOWN";
    }

    public static string NetworkInventoryStatus(LocalAgentStatus? s, DateTimeOffset now)
    {
        return s?.NetworkCollectorState(now) ?? "UNKNOWN";
    }

    public static object Connection(LocalAgentStatus? s, DateTimeOffset now)
    {
        // Only the exact state "ENROLLED" yields "YES"; a snapshot in any other state is
        // "NOT_CONFIRMED" rather than a negative answer.
        string account = s is null ? "UNKNOWN" : s.State == "ENROLLED" ? "YES" : "NOT_CONFIRMED";
        // Contact counts as recent only if it is not in the future and is at most 5 minutes old:
        // last contact at 10:00 with now at 10:04 gives "RECENT_CONFIRMED", while now at 10:06 or
        // 09:59 gives "UNKNOWN".
        string connectivity = s?.LastContact is { } last && now >= last && now - last <= TimeSpan.FromMinutes(5) ? "RECENT_CONFIRMED" : "UNKNOWN";
        // The anonymous object becomes the "connection" member of the JSON at the end of Run. With
        // a null snapshot, every nested section is null.
        return new
        {
            account,
            connectivity,
            lastCommunication = s?.LastContact,
            health = s?.HealthAt,
            lastAssessment = s?.AssessmentAt,
            overall = s?.OperationalState(now) ?? "OFFLINE",
            why = s?.DegradationReasons(now) ?? new[] { "SERVICE_UNAVAILABLE" },
            collection = s?.Collection,
            metrics = s?.HealthFields,
            performance = s?.Performance,
            network = s?.Network,
            services = s?.Services,
            operations = s?.Operations
        };
    }

    public static async Task Run()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ZennoRio");
        // The tray check reads paths[2], so the setup entry must stay third in this array.
        var paths = new (string Role, string Path)[] { ("agent", Path.Combine(root, "SecurityAgent", "ZennoRio.Security.Agent.exe")), ("updater", Path.Combine(root, "SecurityAgentUpdater", "ZennoRio.Security.Agent.Updater.exe")), ("setup", Path.Combine(root, "SecurityAgentDesktop", "ZennoRio.Security.Agent.Desktop.exe")) };
        string service = "UNKNOWN", task = "UNKNOWN", tray = "UNKNOWN", product = "UNKNOWN";
        // The status text is compared with "Running" further down; if reading the service throws,
        // the value stays "UNKNOWN" and the report shows FAIL.
        try { using ServiceController controller = new("ZennoRioSecurityAgent"); service = controller.Status.ToString(); } catch { }
        try { using var productKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZennoRio\\ManagedAgentMSI"); if (productKey?.GetValue("Version") is string version && System.Text.RegularExpressions.Regex.IsMatch(version, "^\\d{1,5}\\.\\d{1,5}\\.\\d{1,5}$")) { product = version; } } catch { }
        // PASS needs an exact match with the quoted setup path followed by " --tray". A missing
        // key or value gives FAIL, and only an exception leaves "UNKNOWN".
        try { using var runKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"); tray = object.Equals(runKey?.GetValue("ZennoRioAgentTray"), "\"" + paths[2].Path + "\" --tray") ? "PASS" : "FAIL"; } catch { }
        // These are declared outside the try so the finally can release whichever COM objects were
        // obtained, even when a later step throws.
        dynamic? scheduler = null, folder = null, current = null;
        try
        {
            scheduler = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
            scheduler.Connect();
            folder = scheduler.GetFolder("\\");
            current = folder.GetTask("ZennoRioSecurityAgentUpdater");
            // "NOT_FOUND" is reported only when GetTask returns null; an exception from any step
            // leaves "UNKNOWN".
            task = current is null ? "NOT_FOUND" : "PRESENT";
        }
        catch { }
        finally { foreach (object? com in new object?[] { current, folder, scheduler }) if (com is not null && Marshal.IsComObject(com)) Marshal.FinalReleaseComObject(com); }
        LocalAgentStatus? status = null;
        try
        {
            // A single 2-second budget covers both the connect and every read.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var pipe = new NamedPipeClientStream(".", "ZennoRioSecurityAgent.Status", PipeDirection.In, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            await pipe.ConnectAsync(timeout.Token);
            // The pipe's owner SID must equal the SID of the service's virtual account. On a
            // mismatch the throw is swallowed and status stays null, so nothing from a pipe with
            // another owner is parsed.
            if (!new NTAccount("NT SERVICE", "ZennoRioSecurityAgent").Translate(typeof(SecurityIdentifier)).Equals(pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)))) throw new InvalidDataException();
            // The buffer is one byte larger than the 8192-byte limit, so an oversized message can
            // be detected. Reading stops when 8193 bytes are in or when the stream ends.
            byte[] bytes = new byte[8193]; int length = 0; while (length < bytes.Length) { int read = await pipe.ReadAsync(bytes.AsMemory(length), timeout.Token); if (read == 0) break; length += read; }
            // Exactly 8193 bytes means the message was too large, and status stays null; malformed
            // JSON throws and is swallowed.
            if (length <= 8192) status = JsonSerializer.Deserialize<LocalAgentStatus>(bytes.AsSpan(0, length));
        }
        catch { }
        Console.WriteLine("ZennoRio Agent Diagnostics — read-only; UNKNOWN requires review.");
        // All freshness checks in the printed lines use this one timestamp, so they agree with
        // each other.
        DateTimeOffset readAt = DateTimeOffset.UtcNow;
        Console.WriteLine("Service: " + (service == "Running" ? "PASS" : "FAIL"));
        Console.WriteLine("Backend connectivity: " + (status?.ConnectionState(readAt) == "ONLINE" ? "PASS" : "FAIL"));
        Console.WriteLine("Authentication: " + (status?.State == "ENROLLED" ? "PASS" : "UNKNOWN"));
        Console.WriteLine("Heartbeat: " + (status?.ConnectionState(readAt) == "ONLINE" ? "PASS" : "FAIL"));
        // NOT_COLLECTED if there is no performance data, STALE if its time is in the future or
        // more than 20 minutes old; otherwise PASS when complete, else PARTIAL. Example: data from
        // 12:00 read at 12:15 with Complete false gives PARTIAL.
        Console.WriteLine("Periodic performance: " + (status?.Performance is { } perf ? readAt >= perf.At && readAt - perf.At <= TimeSpan.FromMinutes(20) ? perf.Complete ? "PASS" : "PARTIAL" : "STALE" : "NOT_COLLECTED"));
        foreach (var sensor in status?.Performance?.Sensors ?? Array.Empty<SensorCollectorDiagnostics>()) Console.WriteLine($"Sensor provider: {sensor.Source} / {sensor.Status} / {sensor.ErrorCode ?? "NONE"} / {sensor.At:O}");
        Console.WriteLine("Endpoint inventory: " + EndpointInventoryStatus(status, readAt));
        // Field returns "NOT_COLLECTED" both for a missing key and for a missing snapshot.
        IReadOnlyDictionary<string, string>? fields = status?.HealthFields?.Fields; string Field(string key) => fields?.TryGetValue(key, out string? v) == true ? v : "NOT_COLLECTED";
        Console.WriteLine($"Antivirus evidence: product={Field("antivirus.products")}, enabled={Field("antivirus.enabled")}, realtime={Field("antivirus.realtime")}, definitions={Field("antivirus.definitions_age_hours")}");
        Console.WriteLine("Local network inventory: " + NetworkInventoryStatus(status, readAt));
        Console.WriteLine("Mrežni servisi: " + (status?.Services?.VisibleStatus(readAt) ?? "Nema potvrđenih podataka"));
        if (status?.Services is { } svc) Console.WriteLine($"Podešeno: {svc.Configured}; nedostupno/nepotvrđeno: {svc.Unavailable}; provera svakih {svc.IntervalMinutes} min (+ do 1 min); očitano: {svc.At:O}");
        Console.WriteLine("Last upload: " + (status?.Operations?.LastApiUploadResult?.Result ?? "UNKNOWN"));
        // Overall is forced to OFFLINE unless the service reported Running, even when a snapshot
        // was read.
        Console.WriteLine("Overall: " + (service == "Running" ? status?.OperationalState(readAt) ?? "OFFLINE" : "OFFLINE"));
        Console.WriteLine("Reason: " + string.Join(", ", status?.DegradationReasons(readAt) ?? new[] { "SERVICE_UNAVAILABLE" }));
        // File existence is checked here, at serialization time, and the connection section is
        // computed with a fresh UtcNow rather than readAt.
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            schema = "WP-AGENT-DIAGNOSTICS-1",
            agentVersion = AgentVersion.Current,
            productVersion = product,
            service,
            task,
            tray,
            paths = paths.Select(p => new { role = p.Role, path = p.Path, exists = File.Exists(p.Path) }),
            connection = Connection(status, DateTimeOffset.UtcNow)
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
}

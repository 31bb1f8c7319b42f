namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// One backup product read from a backup source: detection, its service and the job-result events
/// of its log. Level 4 (information) is a successful job, levels 1 and 2 (critical, error) a failed
/// one. A failing source leaves ProductDetected null with the reason, and an event in a schema
/// version the provider cannot read gives UNSUPPORTED_VERSION.
/// </summary>
public abstract class EventLogBackupProvider(IBackupSource source, string code, string service, int[] jobEvents) : IBackupProvider
{
    public const int EventVersion = 0;
    protected IBackupSource Source { get; } = source;
    public string Code { get; } = code;

    public BackupProviderResult Read()
    {
        try { return Collect(DateTimeOffset.UtcNow); }
        catch (Exception e)
        {
            return new(Code, SafeReason: e is UnauthorizedAccessException || e.HResult == unchecked((int)0x80070005) ? SafeReason.INSUFFICIENT_RIGHTS
                : e is TimeoutException ? SafeReason.TIMEOUT : SafeReason.COLLECTION_ERROR);
        }
    }

    protected virtual BackupProviderResult Collect(DateTimeOffset now)
    {
        var jobs = Jobs(now);
        if (jobs is null) return new(Code, SafeReason: SafeReason.UNSUPPORTED_VERSION);
        var product = BackupProviderRegistry.Match(Source.Installed()).FirstOrDefault(m => m.Code == Code);
        return Result(product != null, product?.Version, Source.Service(service), null, jobs.Count > 0, jobs, null, now);
    }

    /// <summary>
    /// The job-result events up to now, or null when one has a version this provider cannot read.
    /// </summary>
    protected IReadOnlyList<BackupEvent>? Jobs(DateTimeOffset now)
    {
        var jobs = jobEvents.Length == 0 ? [] : Source.Events(Code).Where(e => jobEvents.Contains(e.Id) && e.At <= now).ToArray();
        return jobs.Any(e => e.Version != EventVersion) ? null : jobs;
    }

    protected string ServiceState() => Source.Service(service);

    private static string State(BackupEvent e) => e.Level == 4 ? "SUCCESS" : e.Level is 1 or 2 ? "FAILED" : "UNKNOWN";

    protected BackupProviderResult Result(bool? detected, string? version, string serviceState, bool? configured, bool jobDetected, IReadOnlyList<BackupEvent> jobs, string? destination, DateTimeOffset now)
    {
        var latest = jobs.MaxBy(e => e.At);
        DateTimeOffset? last(string state) => jobs.Where(e => State(e) == state).Select(e => (DateTimeOffset?)e.At).Max();
        var success = last("SUCCESS");
        var level = destination != null ? BackupEvidenceLevel.DESTINATION : success != null ? BackupEvidenceLevel.LAST_SUCCESS
            : latest != null && State(latest) != "UNKNOWN" ? BackupEvidenceLevel.JOB_RESULT : jobDetected ? BackupEvidenceLevel.JOB
            : configured == true ? BackupEvidenceLevel.CONFIGURATION : detected == true ? BackupEvidenceLevel.PRODUCT_ONLY : BackupEvidenceLevel.NONE;
        return new(Code, detected, version, serviceState, configured, jobDetected, latest is null ? "UNKNOWN" : State(latest), latest?.At, success, last("FAILED"),
            destination, jobs.Count(e => State(e) == "FAILED" && e.At > now.AddDays(-7)), level,
            BackupProviderRegistry.Definitions.Single(d => d.Code == Code).Reliability, detected is null ? SafeReason.PROVIDER_UNAVAILABLE : SafeReason.NONE);
    }
}

/// <summary>Veeam Agent for Microsoft Windows: event 190 ends a backup job session.</summary>
public sealed class VeeamBackupProvider(IBackupSource source) : EventLogBackupProvider(source, "VEEAM", "VeeamEndpointBackupSvc", [190]);

/// <summary>Acronis Cyber Protect Home Office / True Image: the scheduler's operation results.</summary>
public sealed class AcronisBackupProvider(IBackupSource source) : EventLogBackupProvider(source, "ACRONIS", "AcrSch2Svc", [1, 2]);

/// <summary>Macrium Reflect: the backup result events of its service.</summary>
public sealed class MacriumBackupProvider(IBackupSource source) : EventLogBackupProvider(source, "MACRIUM", "MacriumService", [1, 2]);

/// <summary>
/// Windows Backup is part of Windows, so it counts as detected only when its job events exist:
/// event 4 is a finished backup, the others end one with an error.
/// </summary>
public sealed class WindowsBackupProvider(IBackupSource source) : EventLogBackupProvider(source, "WINDOWS_BACKUP", "wbengine", [4, 5, 8, 9, 17, 22, 49, 50, 52, 100, 517, 521, 527, 528, 544, 545, 546, 561, 564, 612])
{
    protected override BackupProviderResult Collect(DateTimeOffset now)
    {
        var jobs = Jobs(now);
        if (jobs is null) return new(Code, SafeReason: SafeReason.UNSUPPORTED_VERSION);
        return Result(jobs.Count > 0, null, ServiceState(), null, jobs.Count > 0, jobs, null, now);
    }
}

/// <summary>
/// File History is detected by its configuration; its backups are on when it is enabled, and a
/// removable target (drive type 2) is an external disk.
/// </summary>
public sealed class FileHistoryProvider(IBackupSource source) : EventLogBackupProvider(source, "FILE_HISTORY", "fhsvc", [])
{
    protected override BackupProviderResult Collect(DateTimeOffset now)
    {
        var state = Source.FileHistory();
        return Result(state.Configured, null, ServiceState(), state.Configured, state.Enabled == true, [], state.DriveType == 2 ? "EXTERNAL_DISK" : null, now);
    }
}

namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// The Windows backup source: machine-wide installed software, the service control manager, each
/// product's event log over the last 30 days (at most 256 entries) and File History. Windows only.
/// </summary>
public sealed class WindowsBackupSource : IBackupSource
{
    /// <summary>
    /// The log and event providers each backup product writes its job results with; File History
    /// is read through its own interface instead.
    /// </summary>
    private static readonly Dictionary<string, (string Log, string[] Providers)> Logs = new()
    {
        ["VEEAM"] = ("Veeam Agent", ["Veeam Agent"]),
        ["ACRONIS"] = ("Application", ["Acronis Cyber Protect Home Office", "Acronis True Image", "Acronis Cyber Protect"]),
        ["MACRIUM"] = ("Application", ["MacriumService", "Macrium Reflect"]),
        ["WINDOWS_BACKUP"] = ("Microsoft-Windows-Backup", ["Microsoft-Windows-Backup"])
    };

    private IReadOnlyList<InstalledProduct>? installed;

    /// <summary>
    /// Read once per source: each installable product's provider matches against the same list.
    /// </summary>
    public IReadOnlyList<InstalledProduct> Installed() => installed ??= new RegistryMetadataSource(true).Installed();

    public string Service(string name) => WindowsQuery.ServiceState(name);

    public IReadOnlyList<BackupEvent> Events(string product)
    {
        if (!Logs.TryGetValue(product, out var log)) return [];
        var providers = string.Join(" or ", log.Providers.Select(p => $"@Name='{p}'"));
        return WindowsQuery.Events(log.Log, $"*[System[Provider[{providers}] and {WindowsQuery.Since(30)}]]", 256,
            r => r.TimeCreated is { } at ? new BackupEvent(r.Id, r.Version ?? 0, r.Level ?? 0, new DateTimeOffset(at.ToUniversalTime())) : null);
    }

    public FileHistoryState FileHistory() => FileHistoryInterop.Read();
}

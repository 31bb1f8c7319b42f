using System.Text.RegularExpressions;

namespace ZennoRio.SecurityCheck.Collectors.Integrations;

/// <summary>
/// One configured integration as the dialogs save it and the readers take it. Property names are the
/// camelCase wire names of the protected configuration file.
/// </summary>
public sealed class IntegrationTool
{
    /// <summary>
    /// Because of the "" defaults, a missing Id or Provider fails Valid instead of staying null.
    /// The export provider requires Executable and Sha256 to remain "".
    /// </summary>
    public string Id { get; init; } = "";
    public string Provider { get; init; } = "";
    public string Executable { get; init; } = "";
    public string Sha256 { get; init; } = "";
    /// <summary>
    /// Uses treats only null as absent. An empty string counts as set and fails any provider that
    /// does not list the field.
    /// </summary>
    public string? Repository { get; init; }
    public string? Password { get; init; }
    public string? ConfigurationFile { get; init; }
    public string? MacriumSite { get; init; }
    public string? NetworkAddress { get; init; }
    public string? NetworkInterfaceId { get; init; }
    public string? UpsName { get; init; }
    public string? SnmpProfile { get; init; }
    public string? SnmpRow { get; init; }
    public string? SnmpVersion { get; init; }
    public string? SnmpAuthentication { get; init; }
    public string? SnmpUser { get; init; }
    public string? SnmpPrivacyPassword { get; init; }
    public string? ApiBase { get; init; }
    public string? BackupId { get; init; }
    public string? CertificateSha256 { get; init; }
    public string? ActivityTenantId { get; init; }
    public string? ActivityTenantUuid { get; init; }
    public string? ActivityResourceId { get; init; }
    public string? ActivityPolicyId { get; init; }
    public string? ActivityType { get; init; }
    public string? MeshDomain { get; init; }
    public string? MeshGroupId { get; init; }
    public string? MeshNodeId { get; init; }
    public string? MeshUsername { get; init; }
    public string? VerificationSnapshotId { get; init; }
    public string? VerificationFile { get; init; }
    public string? VerificationSha256 { get; init; }
    /// <summary>
    /// Likewise 0 counts as set here, and only null is absent.
    /// </summary>
    public int? DiskNumber { get; init; }
    public int? ServicePort { get; init; }
    public int? SnmpIndex { get; init; }
    public int? RegistryDeviceId { get; init; }
    public int? RegistryInterfaceId { get; init; }
    public int? RegistryTenantId { get; init; }
    public long? VerificationSizeBytes { get; init; }
    /// <summary>
    /// Uses requires false, so every process provider rejects a tool marked NetworkApproved.
    /// </summary>
    public bool NetworkApproved { get; init; }

    /// <summary>
    /// Network, API, Macrium and Acronis providers are judged by their own readers. The four process
    /// providers need a reviewed local .exe with its SHA-256 and leave every field they do not use empty.
    /// </summary>
    public bool Valid()
    {
        // Ids are 1 to 40 characters. Uniqueness across tools is checked in
        // IntegrationConfiguration.Validate, not here.
        if (Id is not { Length: >= 1 and <= 40 } || Id.Any(char.IsControl)) return false;
        // Provider names match exactly and case-sensitively. Any other value, including "", is
        // invalid.
        return Provider switch
        {
            "NUT" => NutInventory.ValidConfiguration(this),
            "SNMP" => SnmpInventory.ValidConfiguration(this),
            "TCP_AVAILABILITY" => TcpAvailabilityInventory.ValidConfiguration(this),
            "DUPLICATI" => DuplicatiInventory.ValidConfiguration(this),
            "URBACKUP" => UrBackupInventory.ValidConfiguration(this),
            "VEEAM_VBR" => VeeamVbrInventory.ValidConfiguration(this),
            "NETBOX" => NetBoxInventory.ValidConfiguration(this),
            "ACRONIS_TASKS" => AcronisInventory.ValidConfiguration(this),
            "MACRIUM_EXPORT" => MacriumExportInventory.ValidConfiguration(this),
            "MESHCENTRAL" => MeshCentralInventory.ValidConfiguration(this),
            "RESTIC" => Reviewed() && Restic() && Uses(nameof(Repository), nameof(Password)),
            "RESTIC_VERIFY" => Reviewed() && Restic() && VerificationSnapshotId is { Length: > 0 } && VerificationFile is { Length: > 0 }
                && VerificationSha256 is not null && VerificationSizeBytes is not null
                && Uses(nameof(Repository), nameof(Password), nameof(VerificationSnapshotId), nameof(VerificationFile), nameof(VerificationSha256), nameof(VerificationSizeBytes)),
            "KOPIA" => Reviewed() && LocalFile(ConfigurationFile) && Uses(nameof(ConfigurationFile), nameof(Password)),
            "SMARTCTL" => Reviewed() && DiskNumber is >= 0 and <= 255 && Uses(nameof(DiskNumber)),
            _ => false
        };
    }

    /// <summary>
    /// A drive-rooted Windows path such as C:\Tools\restic.exe: no UNC or device prefix, no control
    /// characters and no "..". Judged on the text alone, so every platform answers alike.
    /// </summary>
    public static bool LocalFile(string? path) =>
        path is not null && Regex.IsMatch(path, @"\A[A-Za-z]:\\") && !path.StartsWith(@"\\", StringComparison.Ordinal)
        && !path.Any(char.IsControl) && !path.Contains("..", StringComparison.Ordinal);

    /// <summary>
    /// \z is used rather than $, so a trailing newline after the 64 hex digits fails. Either letter
    /// case passes, though Fingerprint writes lowercase.
    /// </summary>
    private bool Reviewed() => LocalFile(Executable) && Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        && Regex.IsMatch(Sha256, "\\A[0-9a-fA-F]{64}\\z");

    /// <summary>
    /// Both must be non-empty, which is stricter than Uses, since Uses would accept "".
    /// </summary>
    private bool Restic() => Repository is { Length: > 0 } && Password is { Length: > 0 };

    /// <summary>Every optional field outside <paramref name="used"/> is empty and no network is approved.</summary>
    private bool Uses(params string[] used) => !NetworkApproved && new (string Name, object? Value)[]
    {
        (nameof(Repository), Repository), (nameof(Password), Password), (nameof(ConfigurationFile), ConfigurationFile),
        (nameof(MacriumSite), MacriumSite), (nameof(NetworkAddress), NetworkAddress), (nameof(NetworkInterfaceId), NetworkInterfaceId),
        (nameof(UpsName), UpsName), (nameof(SnmpProfile), SnmpProfile), (nameof(SnmpRow), SnmpRow), (nameof(SnmpVersion), SnmpVersion),
        (nameof(SnmpAuthentication), SnmpAuthentication), (nameof(SnmpUser), SnmpUser), (nameof(SnmpPrivacyPassword), SnmpPrivacyPassword),
        (nameof(ApiBase), ApiBase), (nameof(BackupId), BackupId), (nameof(CertificateSha256), CertificateSha256),
        (nameof(ActivityTenantId), ActivityTenantId), (nameof(ActivityTenantUuid), ActivityTenantUuid), (nameof(ActivityResourceId), ActivityResourceId),
        (nameof(ActivityPolicyId), ActivityPolicyId), (nameof(ActivityType), ActivityType), (nameof(MeshDomain), MeshDomain),
        (nameof(MeshGroupId), MeshGroupId), (nameof(MeshNodeId), MeshNodeId), (nameof(MeshUsername), MeshUsername),
        (nameof(VerificationSnapshotId), VerificationSnapshotId), (nameof(VerificationFile), VerificationFile),
        (nameof(VerificationSha256), VerificationSha256), (nameof(DiskNumber), DiskNumber), (nameof(ServicePort), ServicePort),
        (nameof(SnmpIndex), SnmpIndex), (nameof(RegistryDeviceId), RegistryDeviceId), (nameof(RegistryInterfaceId), RegistryInterfaceId),
        (nameof(RegistryTenantId), RegistryTenantId), (nameof(VerificationSizeBytes), VerificationSizeBytes)
    }.All(field => field.Value is null || used.Contains(field.Name));
}

/*
 * Declares immutable records that describe backup products: per-product check results, backup
 * events, File History settings, installed product matches and provider definitions.
 */
namespace ZennoRio.SecurityCheck.Collectors.Providers;

/// <summary>
/// Only Product is required; omitted fields default to null, UNKNOWN states, NONE evidence, HIGH
/// reliability and PROVIDER_UNAVAILABLE, so a result built from a name alone carries no findings.
/// </summary>
public sealed record BackupProviderResult(
    string Product,
    bool? ProductDetected = null,
    string? ProductVersion = null,
    string ServiceState = "UNKNOWN",
    bool? ConfigurationDetected = null,
    bool? JobDetected = null,
    string JobState = "UNKNOWN",
    DateTimeOffset? LastRunAt = null,
    DateTimeOffset? LastSuccessAt = null,
    DateTimeOffset? LastFailureAt = null,
    string? DestinationClass = null,
    int? RecentFailureCount = null,
    BackupEvidenceLevel EvidenceLevel = BackupEvidenceLevel.NONE,
    string Reliability = "HIGH",
    SafeReason SafeReason = SafeReason.PROVIDER_UNAVAILABLE);

public sealed record BackupEvent(int Id, int Version, int Level, DateTimeOffset At);

/// <summary>
/// Every field is nullable, so each setting can stay unset on its own.
/// </summary>
public sealed record FileHistoryState(bool? Configured, bool? Enabled, int? DriveType);

public sealed record BackupProductMatch(string Code, string Name, string Version, string? Publisher);

/// <summary>
/// Capabilities is an array, so record equality compares the array reference, not its elements.
/// </summary>
public sealed record BackupProviderDefinition(
    string Code,
    string Vendor,
    string Detection,
    string[] Capabilities,
    string Reliability);

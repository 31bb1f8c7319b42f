namespace ZennoRio.Security.Engine;

/// <summary>Finding severity, ascending: engines order confirmed findings by it, worst first.</summary>
public enum FindingSeverity { LOW, MEDIUM, HIGH, CRITICAL }

public enum RemediationTimeframe { IMMEDIATE, DAYS_7, DAYS_30, REVIEW }

public enum RemediationOwner { ZENNORIO }

/// <summary>
/// Area outcome: a HIGH/CRITICAL finding; another finding; no primary key applies; a primary key
/// unknown; all known and clean. The names go on the wire under "wp-engine-v3.0.0".
/// </summary>
public enum AreaStatus { Alert, Warn, NotAvailable, Unknown, Ok }

public interface ILocalSecurityEngine
{
    Task<NormalizedSecuritySnapshot> ScanLocalAsync(CancellationToken cancellationToken = default);
}

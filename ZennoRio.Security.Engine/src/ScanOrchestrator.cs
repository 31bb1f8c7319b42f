/*
 * Turns a normalized scan snapshot into two outputs: a free summary of counts, averaged evidence
 * coverage and a caller-supplied score and risk band, and a paid report that carries areas and
 * findings with every area's inventory flattened into one list.
 */
using System.Collections.Concurrent;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Security.Engine;

public sealed record EngineScanResult(
    NormalizedSecuritySnapshot Snapshot,
    IReadOnlyDictionary<string, CollectorResult> CollectorResults);

public sealed record NormalizedSecuritySnapshot(
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    string CompletionStatus,
    IReadOnlyList<NormalizedArea> Areas,
    IReadOnlyList<NormalizedFinding> ConfirmedFindings,
    int UnknownCount,
    IReadOnlyList<string> SelectedScopes,
    IReadOnlyList<string> SecondaryTechnicalContext);

public sealed record FreeResultDto(
    int OverallScore,
    string OverallRiskBand,
    int TotalConfirmedFindingCount,
    int PriorityFindingCount,
    double TechnicalEvidenceCoverage,
    IReadOnlyList<string> SelectedAssessmentScope,
    string CompletionStatus);

public sealed record PaidReportDto(
    DateTimeOffset GeneratedAt,
    IReadOnlyList<NormalizedArea> Areas,
    IReadOnlyList<NormalizedFinding> Findings,
    IReadOnlyList<SafeInventoryFact> TechnicalInventory,
    NormalizedArea? Organizational,
    NormalizedArea? Web,
    NormalizedArea? Email);

public static class ResultProjection
{
    /// <summary>
    /// Priority counts HIGH or CRITICAL findings. Coverage averages Confidence over primary areas
    /// whose status is not NotAvailable; if none qualify, DefaultIfEmpty supplies one null, scored
    /// 0, so the result is 0 instead of an exception. Confidences 0.5 and 0.8 give 0.65.
    /// </summary>
    public static FreeResultDto Free(NormalizedSecuritySnapshot snapshot, int score, string riskBand) =>
        new(
            score,
            riskBand,
            snapshot.ConfirmedFindings.Count,
            snapshot.ConfirmedFindings.Count(f => f.Severity is FindingSeverity.HIGH or FindingSeverity.CRITICAL),
            Math.Round(snapshot.Areas.Where(a => a.Primary && a.Status != AreaStatus.NotAvailable).DefaultIfEmpty().Average(a => a?.Confidence ?? 0), 3),
            snapshot.SelectedScopes,
            snapshot.CompletionStatus);

    /// <summary>
    /// GeneratedAt is the UTC time of this call, not a snapshot time; the three optional areas pass
    /// through unchanged and may be null.
    /// </summary>
    public static PaidReportDto Paid(NormalizedSecuritySnapshot snapshot, NormalizedArea? organizational = null, NormalizedArea? web = null, NormalizedArea? email = null) =>
        new(DateTimeOffset.UtcNow, snapshot.Areas, snapshot.ConfirmedFindings, snapshot.Areas.SelectMany(a => a.Inventory).ToArray(), organizational, web, email);
}

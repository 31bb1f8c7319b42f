/*
 * Carries one module's collection run: its status, observation candidates, warnings, timing,
 * elevation and partial reason.
 */
using ZennoRio.SecurityCheck.Contracts;
namespace ZennoRio.SecurityCheck.Collectors;
public sealed record CollectorResult(string Module, string Status, IReadOnlyList<ObservationCandidate> Observations, IReadOnlyList<SafeReason> SafeWarnings, double DurationSeconds, bool WasElevated, SafeReason PartialReason, string CollectorVersion = "1.0.0");

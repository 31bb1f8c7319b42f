/*
 * Sealed record holding one finding's facts, severity and remediation guidance, including owner,
 * timeframe and how to verify it.
 */
namespace ZennoRio.Security.Engine;

public sealed record NormalizedFinding(
	string Code,
	string Family,
	FindingSeverity Severity,
	string ExactFact,
	string AffectedSystem,
	string WhyItMatters,
	string RecommendedAction,
	RemediationOwner Owner,
	RemediationTimeframe Timeframe,
	string VerificationMethod);

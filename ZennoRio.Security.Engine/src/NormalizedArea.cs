/*
 * Immutable record grouping one area's status, evidence time, confidence, controls, unknown
 * evidence, findings and inventory facts; Primary defaults to true and DurationSeconds to zero.
 */
using System;
using System.Collections.Generic;

namespace ZennoRio.Security.Engine;

public sealed record NormalizedArea(
	string Area,
	AreaStatus Status,
	DateTimeOffset EvidenceTimestamp,
	double Confidence,
	IReadOnlyList<string> ControlIds,
	IReadOnlyList<string> UnknownEvidence,
	IReadOnlyList<NormalizedFinding> Findings,
	IReadOnlyList<SafeInventoryFact> Inventory,
	bool Primary = true,
	double DurationSeconds = 0.0);

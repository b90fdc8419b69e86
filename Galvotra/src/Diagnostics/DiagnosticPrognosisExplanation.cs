/*
 * Immutable record that bundles a prognosis result for display: fault state, summary text, current
 * and forecast severity with the daily slope, quality and reliability flags, and lists of reasons,
 * groups and rules.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticPrognosisExplanation(
	FaultState State,
	string Summary,
	string PrimaryReason,
	string? PrimaryDefectGroup,
	string? PrimaryDefectName,
	double CurrentSeverity,
	double ForecastSeverity,
	double SlopePerDay,
	DiagnosticDiagnosisQualityLevel QualityLevel,
	bool IsReliable,
	bool IsConsistent,
	IReadOnlyList<string> Reasons,
	IReadOnlyList<DiagnosticPrognosisExplanationGroup> Groups,
	IReadOnlyList<DiagnosticPrognosisExplanationRule> Rules)
{
	/// <summary>
	/// Shared placeholder with zero severities and unknown quality, marked unreliable but
	/// consistent, and with no reasons, groups or rules.
	/// </summary>
	public static DiagnosticPrognosisExplanation Empty { get; } = new(
		FaultState.None,
		"prognosis explanation не рассчитан",
		"нет данных прогноза",
		null,
		null,
		0d,
		0d,
		0d,
		DiagnosticDiagnosisQualityLevel.Unknown,
		false,
		true,
		[],
		[],
		[]);
}

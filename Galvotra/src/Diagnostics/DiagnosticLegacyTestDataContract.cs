/*
 * Immutable records describe an expected diagnostic report, where only the unit and diagnosis date
 * are required and optional lists nest per-object states, defects and support velocities.
 */
using System.Text.Json;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyExpectedReport(
	string Unit,
	DateTimeOffset DiagnosisDate,
	string? Enterprise = null,
	string? Department = null,
	DateTimeOffset? NextInspectionDate = null,
	double? Rpm = null,
	string? Source = null,
	string? Comment = null,
	IReadOnlyList<DiagnosticLegacyExpectedObjectState>? ObjectStates = null,
	IReadOnlyList<DiagnosticLegacyExpectedDefect>? Defects = null,
	IReadOnlyList<DiagnosticLegacyExpectedSupportVelocity>? SupportVelocities = null);

/// <summary>
/// StateText is always required, while the typed State may stay null.
/// </summary>
public sealed record DiagnosticLegacyExpectedObjectState(
	string ObjectName,
	string StateText,
	FaultState? State = null,
	string? Comment = null);

/// <summary>
/// Probability and severity text are required, while score, state and flag default to null.
/// </summary>
public sealed record DiagnosticLegacyExpectedDefect(
	string ObjectName,
	string Name,
	double ProbabilityPercent,
	string SeverityText,
	FaultState? State = null,
	double? Score = null,
	bool? IsNonStandard = null,
	string? Comment = null);

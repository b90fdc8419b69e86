/*
 * Holds two immutable records for dry-run diagnostic output: a defect summary per route item, and
 * an analysis issue with a severity and a code.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDryRunDefectSummary(
	int RouteItemId,
	int? DiagnosisParameterId,
	string Name,
	FaultState State,
	double Weight,
	double? Exceed,
	double SeverityScore,
	string Reason,
	string DefectGroup = null);

/// <summary>
/// Only the first four values are required; the rest default to null.
/// </summary>
public sealed record DiagnosticLegacyDryRunAnalysisIssue(
	DiagnosisParameterImportIssueSeverity Severity,
	string Code,
	string Message,
	string Source,
	int? DiagnosisParameterId = null,
	string DiagnosisParameterName = null,
	int? DiagnosticRouteId = null,
	int? RouteItemId = null,
	string TagAddr = null,
	string Field = null,
	string Comment = null);

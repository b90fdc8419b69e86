/*
 * Two immutable records carry the result of a maintenance operation on diagnostic runs: a summary
 * with counts and totals, and the issues it reports.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticRunMaintenanceAnalysis(
	string Operation,
	bool IsSafe,
	bool IsClean,
	int ErrorCount,
	int WarningCount,
	int InfoCount,
	int QueryCount,
	bool IsLimited,
	bool DryRun,
	long MatchedTotal,
	long DeletedTotal,
	IReadOnlyList<DiagnosticRunMaintenanceAnalysisIssue> Issues)
{
	/// <summary>
	/// Prints the severity counts as stored rather than counting Issues, and leaves out IsLimited
	/// and DryRun.
	/// </summary>
	public override string ToString()
	{
		return
			"diagnostic run maintenance analysis: " +
			$"operation={Operation}; " +
			$"safe={IsSafe}; clean={IsClean}; queryCount={QueryCount}; matched={MatchedTotal}; deleted={DeletedTotal}; " +
			$"issues {Issues.Count} ({ErrorCount} error, {WarningCount} warning, {InfoCount} info)";
	}
}

/// <summary>
/// Optional fields default to null when an issue has no run, uid, route or field.
/// </summary>
public sealed record DiagnosticRunMaintenanceAnalysisIssue(
	DiagnosisParameterImportIssueSeverity Severity,
	string Code,
	string Message,
	string Source,
	long? RunId = null,
	int? Uid = null,
	int? DiagnosticRouteId = null,
	string? Field = null,
	string? Comment = null);

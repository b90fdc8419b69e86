/*
 * Holds the outcome of analysing one diagnostic data-source run as counters for route items,
 * parameters, inputs, states and algorithm fallbacks, plus a list of issues. Issue counts per
 * severity are not stored; they are computed from that list each time they are read, and the pass
 * check and summary text build on them.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Linq;

namespace Galvotra.Diagnostics;

/// <summary>
/// Only severity, code, message and source are required; the other fields stay null when an issue
/// is not tied to a parameter, route item, tag or field.
/// </summary>
public sealed record DiagnosticDataSourceRunAnalysisIssue(
    DiagnosisParameterImportIssueSeverity Severity,
    string Code,
    string Message,
    string Source,
    int? DiagnosisParameterId = null,
    string DiagnosisParameterName = null,
    int? RouteItemId = null,
    string TagAddr = null,
    string Field = null,
    string Comment = null);

public sealed record DiagnosticDataSourceRunAnalysis(
    int Uid,
    int DiagnosticRouteId,
    FaultState State,
    bool Stored,

    int RouteItemCount,
    int MeasureRouteItemCount,

    int ParameterTotalCount,
    int ParameterEnabledCount,

    int InputTotalCount,
    int InputReadyCount,
    int InputMissingCount,
    int InputManualCount,
    int InputUnsupportedCount,
    int InputUnresolvedCount,

    int StateTotalCount,
    int StateCalculatedCount,
    int StateMissingCount,
    int StateManualCount,
    int StateUnsupportedCount,
    int StateUnresolvedCount,

    int AlgorithmFallbackCount,
    int AlgorithmUnsupportedCount,

    System.Collections.Generic.IReadOnlyList<DiagnosticDataSourceRunAnalysisIssue> Issues)
{
    /// <summary>
    /// Each read scans all of Issues again, and a null list makes the count throw.
    /// </summary>
    public int ErrorCount =>
        Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);

    public int WarningCount =>
        Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning);

    public int InfoCount =>
        Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Info);

    /// <summary>
    /// Info issues never affect this, so a run with only Info issues still passes.
    /// </summary>
    public bool IsClean =>
        ErrorCount == 0 && WarningCount == 0;

    /// <summary>
    /// Pairs are shown as done/total; for example, 3 of 5 enabled parameters prints "params 3/5".
    /// </summary>
    public override string ToString() =>
        $"data-source diagnosis analysis: state={State}; route=#{DiagnosticRouteId}; " +
        $"params {ParameterEnabledCount}/{ParameterTotalCount}; inputs {InputReadyCount}/{InputTotalCount}; " +
        $"states {StateCalculatedCount}/{StateTotalCount}; issues {Issues.Count} ({ErrorCount} error, {WarningCount} warning, {InfoCount} info)";
}

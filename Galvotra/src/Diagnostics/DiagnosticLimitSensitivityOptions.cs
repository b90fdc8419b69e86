/*
 * Immutable records carry the settings and results of a legacy limit sensitivity check; the report
 * holds candidates, per-variable summaries and warnings, and derives its counts from the
 * candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyLimitSensitivityOptions(
    int TopCount = 30,
    double NearRatioLow = 0.80,
    double NearRatioHigh = 1.20);

public sealed record DiagnosticLegacyLimitSensitivityReport(
    int? SelectedDiagnosisId,
    string UnitId,
    int ParameterCount,
    int StateCount,
    IReadOnlyList<LegacyLimitVariableSummary> VariableSummary,
    IReadOnlyList<LegacyLimitSensitivityCandidate> Candidates,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Both counts rescan Candidates on every access, and a candidate flagged both ways is counted
    /// in each.
    /// </summary>
    public int ExceededCount => Candidates.Count(x => x.IsExceeded);
    public int NearLimitCount => Candidates.Count(x => x.IsNearLimit);
}

public sealed record LegacyLimitVariableSummary(
    string Variable,
    int ReferenceParameterCount,
    IReadOnlyList<string> ExampleScripts);

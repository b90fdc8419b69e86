/*
 * Holds the tallies from a legacy diagnosis dry run (inputs, states, compatibility, validation and
 * algorithm counts), plus a diagnosis summary and a list of issues. Quality, sanity and preflight
 * start as Unknown and are set through init. The error, warning and info totals are recounted from
 * Issues on every read, not taken from the stored ValidationErrorCount or CompatibilityErrorCount
 * values. ToString joins a fixed set of parts and adds the missing-input, missing-state and
 * algorithm counts only when they are above zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDryRunAnalysis(
    FaultState State,
    int InputScalarCount,
    int InputSpectrumCount,
    int InputSignalCount,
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
    int CompatibilityErrorCount,
    int CompatibilityWarningCount,
    int CompatibilityInfoCount,
    int ValidationErrorCount,
    int ValidationWarningCount,
    int AlgorithmFallbackCount,
    int AlgorithmUnsupportedCount,
    DiagnosticLegacyDryRunDiagnosisSummary DiagnosisSummary,
    IReadOnlyList<DiagnosticLegacyDryRunAnalysisIssue> Issues)
{
    public DiagnosticDiagnosisQuality Quality { get; init; } = DiagnosticDiagnosisQuality.Unknown;

    public DiagnosticDiagnosisSanity Sanity { get; init; } = DiagnosticDiagnosisSanity.Unknown;

    public DiagnosticLegacyDryRunPreflight Preflight { get; init; } = DiagnosticLegacyDryRunPreflight.Unknown;

    /// <summary>
    /// Enumerates Issues on each access, so a null Issues list makes this throw.
    /// </summary>
    public int ErrorCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);

    public int WarningCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning);

    public int InfoCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Info);

    public bool HasBlockingIssues => ErrorCount > 0;

    public bool HasWarnings => WarningCount > 0;

    /// <summary>
    /// Info issues never count against cleanliness, so a list holding only Info entries is clean.
    /// </summary>
    public bool IsClean => ErrorCount == 0 && WarningCount == 0;

    public override string ToString()
    {
        // For example, 3 ready of 5 inputs renders "inputs 3/5". G6 keeps six significant digits,
        // so a score of 0.1234567 prints as 0.123457.
        var parts = new List<string>
        {
            $"dry-run analysis: state={State}",
            $"inputs {InputReadyCount}/{InputTotalCount}",
            $"states {StateCalculatedCount}/{StateTotalCount}",
            $"issues {Issues.Count} ({ErrorCount} error, {WarningCount} warning, {InfoCount} info)",
            $"quality {Quality.Level} ({Quality.Score:G6})",
            $"sanity {(Sanity.IsConsistent ? "consistent" : "needs-review")}",
            $"live preflight {(Preflight.IsReadyForLiveDiagnosis ? "ready" : "blocked")}"
        };

        if (InputMissingCount > 0)
            parts.Add($"missing inputs {InputMissingCount}");

        if (StateMissingCount > 0)
            parts.Add($"missing states {StateMissingCount}");

        if (AlgorithmFallbackCount > 0)
            parts.Add($"algorithm fallback {AlgorithmFallbackCount}");

        if (AlgorithmUnsupportedCount > 0)
            parts.Add($"algorithm unsupported {AlgorithmUnsupportedCount}");

        // The "; " separator goes only between parts, so the text has no trailing separator.
        return string.Join("; ", parts);
    }
}

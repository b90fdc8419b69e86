/*
 * Summarizes a legacy dry-run diagnosis: overall fault state, peak severity, state counts, leading
 * defects and an optional technical conclusion.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDryRunDiagnosisSummary(
    FaultState State,
    double MaxSeverityScore,
    int CalculatedStateCount,
    int ContributingStateCount,
    IReadOnlyList<DiagnosticLegacyDryRunDefectSummary> TopDefects,
    string Comment,
    DiagnosticTechnicalConclusion? TechnicalConclusion = null)
{
    /// <summary>
    /// Only contributing states count as defects; calculated states alone do not.
    /// </summary>
    public bool HasDefects => ContributingStateCount > 0;
}

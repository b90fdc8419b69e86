/*
 * Holds the result of comparing a legacy expected report: the expected input, a summary of counts,
 * per-item state, defect and support-velocity comparisons, and recommendations.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyExpectedReportComparison(
    DiagnosticLegacyExpectedReport Expected,
    DiagnosticLegacyExpectedReportComparisonSummary Summary,
    IReadOnlyList<DiagnosticLegacyExpectedStateComparison> ObjectStates,
    IReadOnlyList<DiagnosticLegacyExpectedDefectComparison> Defects,
    IReadOnlyList<DiagnosticLegacyExpectedVelocityComparison> SupportVelocities,
    IReadOnlyList<string> Recommendations)
{
    /// <summary>
    /// Needs all four summary counts at zero; list contents and recommendations are ignored.
    /// </summary>
    public bool IsExactMatch =>
        Summary.MissingDefectCount == 0 &&
        Summary.UnexpectedDefectCount == 0 &&
        Summary.VelocityOutsideToleranceCount == 0 &&
        Summary.StateMismatchCount == 0;
}

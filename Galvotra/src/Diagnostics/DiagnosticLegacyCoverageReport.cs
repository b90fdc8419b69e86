/*
 * Immutable summary of how one route's parameters split into coverage categories, with derived
 * problem and full-coverage checks and a one-line text form.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyCoverageReport(
    int Uid,
    int DiagnosticRouteId,
    FaultState State,
    bool Stored,
    int ParameterTotalCount,
    int CoveredCount,
    int PartialCount,
    int MissingCount,
    int UnsupportedCount,
    int ManualCount,
    IReadOnlyList<DiagnosticLegacyCoverageItem> Items)
{
    /// <summary>
    /// Adds every non-covered category, e.g. partial 1, missing 2, unsupported 0, manual 1 gives 4.
    /// </summary>
    public int ProblemCount => PartialCount + MissingCount + UnsupportedCount + ManualCount;

    /// <summary>
    /// Needs at least one parameter, so a report with zero parameters is never fully covered, even
    /// with no problems.
    /// </summary>
    public bool IsFullyCovered => ParameterTotalCount > 0 && ProblemCount == 0;

    public override string ToString()
    {
        return
            $"legacy coverage: route=#{DiagnosticRouteId}; uid={Uid}; state={State}; " +
            $"covered={CoveredCount}/{ParameterTotalCount}; partial={PartialCount}; missing={MissingCount}; unsupported={UnsupportedCount}; manual={ManualCount}";
    }
}

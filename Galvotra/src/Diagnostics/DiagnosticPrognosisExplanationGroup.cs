/*
 * Immutable value record pairing one group's current and forecast fault state and severity with
 * its trend, history and top defects.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics
{
    /// <summary>
    /// Equality compares fields by value, except TopDefects, which is compared by list reference
    /// rather than by its contents.
    /// </summary>
    public sealed record DiagnosticPrognosisExplanationGroup(
        string Group,
        FaultState CurrentState,
        FaultState ForecastState,
        double CurrentSeverity,
        double ForecastSeverity,
        double SlopePerDay,
        int HistoryCount,
        string ModelName,
        string Explanation,
        IReadOnlyList<DiagnosticStateContribution> TopDefects);
}

/*
 * Holds the counts for a diagnostic run: route items split into diagnostic and measure kinds, and
 * inputs and states each tallied by status.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// As a positional record, its equality compares every count by value.
/// </summary>
public sealed record DiagnosticRunSummary(
    int DiagnosticRouteItemCount,
    int MeasureRouteItemCount,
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
    int StateUnresolvedCount);

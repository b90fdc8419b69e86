/*
 * Carries an aggregated fault state with its highest severity score, the calculated and
 * contributing state counts, the top contributions and a text comment.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticStateAggregationResult(
    FaultState State,
    double MaxSeverityScore,
    int CalculatedStateCount,
    int ContributingStateCount,
    IReadOnlyList<DiagnosticStateContribution> TopContributions,
    string Comment);

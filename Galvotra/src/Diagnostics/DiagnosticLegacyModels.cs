/*
 * Two immutable records carry diagnostic results: one compares an expected support velocity with
 * preferred and closest actual candidates, with tolerance flags and differences; the other
 * describes a defect with its fault state, scores and weight.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// The actual velocities and differences are nullable, so a comparison can hold no matched actual.
/// </summary>
public sealed record DiagnosticLegacyExpectedVelocityComparison
(
    DiagnosticLegacyExpectedSupportVelocity Expected,
    DiagnosticLegacyActualVelocity? PreferredActual,
    DiagnosticLegacyActualVelocity? ClosestActual,
    bool PreferredWithinTolerance,
    bool ClosestWithinTolerance,
    double? PreferredAbsDiff,
    double? ClosestAbsDiff,
    double? PreferredRelativeDiffPercent,
    double? ClosestRelativeDiffPercent,
    IReadOnlyList<DiagnosticLegacyActualVelocity> Candidates,
    string? Comment = null
);

/// <summary>
/// When omitted, RouteItemId defaults to zero and the trailing optional fields default to null.
/// </summary>
public sealed record DiagnosticLegacyActualDefect
(
    string Name,
    FaultState State,
    double? SeverityScore,
    double? Exceed,
    double Weight,
    string? DefectGroup = null,
    int? DiagnosisParameterId = null,
    int RouteItemId = 0,
    string? TagAddr = null,
    string? Comment = null
);

/*
 * Immutable record summarizing one diagnosis: identifiers, optional dates and probabilities, two
 * flags, a comment, and parameter and state counts.
 */
using System;

namespace Galvotra.Diagnostics;

public sealed record LegacyDiesDumpDiagnosisSummary
(
    int Did,
    string UnitId,
    string UnitName,
    DateTime? DiagnosisDate,
    DateTime? InspectDate,
    bool Enabled,
    bool IsPrognosis,
    double? SpinFrequency,
    double? ProbabilityHigh,
    double? ProbabilityLow,
    double? ProbabilityNone,
    string ObjectId,
    string Comment,
    int ParameterCount,
    int StateCount
);

/*
 * Immutable record whose first six fields may be null, while the three trailing counts are plain
 * ints that always carry a value.
 */
namespace Galvotra.Diagnostics;

public sealed record LegacyDiesDumpUnitSummary(
    int? Uid,
    string? UnitId,
    string? UnitName,
    bool? DiagnosisEnabled,
    string? RouteName,
    DateTime? LastDiagnosisTime,
    int RouteItemCount,
    int AcousticCount,
    int DiagnosisCount);

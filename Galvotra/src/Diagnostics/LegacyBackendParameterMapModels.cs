/*
 * Defines positional records for diagnostics. One pairs a legacy parameter's fields with a backend
 * route item parameter's fields and adds a kind, confidence, numeric score and suggested
 * overrides. The other holds a legacy parameter listed as unmapped.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Candidate mapping between a legacy parameter and a backend route item parameter.
/// </summary>
public sealed record LegacyBackendParameterMapItem(
    int LegacyParameterId,
    string? LegacyName,
    string? LegacyProcSchemeName,
    int? LegacyPointNo,
    double? LegacyValue,
    double? LegacyHiLimit,
    double? LegacyStrength,
    int BackendParameterId,
    string? BackendName,
    string? BackendProcessorName,
    int BackendRouteItemId,
    double? BackendValue,
    FaultState BackendState,
    double? BackendExceed,
    double? BackendSeverityScore,
    LegacyBackendParameterMapKind Kind,
    LegacyBackendParameterMapConfidence Confidence,
    double Score,
    string? Reason,
    string? SuggestedLegacyOverride,
    string? SuggestedBackendOverride,
    string? Comment);

/// <summary>
/// Reason is this record's only non-nullable string, so every unmapped entry must give one.
/// </summary>
public sealed record LegacyUnmappedParameterItem(
    int LegacyParameterId,
    string? Name,
    string? ProcSchemeName,
    int? PointNo,
    double? Value,
    double? HiLimit,
    string Reason);

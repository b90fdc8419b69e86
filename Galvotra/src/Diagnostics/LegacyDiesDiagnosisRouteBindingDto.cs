/*
 * Immutable record linking a diagnosis parameter to a diagnostic route.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Only the two ids are required; item, tag and order have defaults.
/// </summary>
public sealed record LegacyDiesDiagnosisRouteBindingDto(
    int DiagnosisParameterId,
    int DiagnosticRouteId,
    int? RouteItemId = null,
    string? SourceTagAddr = null,
    int SortOrder = 0);

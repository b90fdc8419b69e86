namespace Galvotra.Diagnostics;

/// <summary>
/// Options of the DAT1 measurement linker: one route (or every bound route), the score a best
/// suggestion needs to count as matched, and how many suggestions each binding keeps.
/// </summary>
public sealed record DiagnosticLegacyDat1MeasurementLinkOptions(
    int? DiagnosticRouteId = null,
    int MatchThreshold = 50,
    int MaxSuggestionsPerBinding = 5);

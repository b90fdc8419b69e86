namespace Galvotra.Diagnostics;

/// <summary>
/// Config export of a legacy DAT1: the scan results plus a legacy export built from them.
/// </summary>
public sealed record DiagnosticLegacyDat1ConfigExport(
    string SourceName,
    string? ArchiveEntryName,
    long FileSize,
    DiagnosticLegacyDat1ConfigSummary Summary,
    IReadOnlyList<DiagnosticLegacyDat1ClassMarker> ClassMarkers,
    IReadOnlyList<DiagnosticLegacyDat1ConfigTextHit> TextHits,
    IReadOnlyList<DiagnosticLegacyDat1ConfigMarkerWindow> MarkerWindows,
    IReadOnlyList<DiagnosticLegacyDat1ConfigUnitCandidate> UnitCandidates,
    IReadOnlyList<DiagnosticLegacyDat1ConfigDiagnosticParameter> DiagnosticParameters,
    LegacyDiesDiagnosisParameterExport LegacyExport,
    IReadOnlyList<string> Recommendations);

/// <summary>
/// Options of the config export; without InspectionOptions the export uses its own scan limits.
/// </summary>
public sealed record DiagnosticLegacyDat1ConfigExportOptions(
    int? Uid = null,
    int? DiagnosticRouteId = null,
    int MaxDiagnosticTextHits = 1000,
    int MaxMarkerWindows = 200,
    int MarkerWindowContextBytes = 512,
    DiagnosticLegacyDat1InspectionOptions? InspectionOptions = null);

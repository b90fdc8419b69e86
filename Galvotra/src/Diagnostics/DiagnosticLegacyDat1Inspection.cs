using Galvotra.Diagnostics;

namespace Galvotra.Diagnostics;

/// <summary>
/// Опции читающей инспекции legacy DAT1.
/// </summary>
public sealed record DiagnosticLegacyDat1InspectionOptions(
    int MaxStringHits = 20000,
    int MaxAcsModeRecords = 10000,
    int MaxAcousticCandidates = 5000,
    int MaxStringLength = 1024);

/// <summary>
/// Полный отчёт инспекции legacy DAT1.
/// </summary>
public sealed record DiagnosticLegacyDat1Inspection(
    string SourceName,
    string? ArchiveEntryName,
    long FileSize,
    string FormatHint,
    bool LooksLikeDat1,
    DiagnosticLegacyDat1Summary Summary,
    IReadOnlyList<DiagnosticLegacyDat1ClassMarker> ClassMarkers,
    IReadOnlyList<DiagnosticLegacyDat1StringHit> Strings,
    IReadOnlyList<DiagnosticLegacyDat1AcsModeRecord> AcsModes,
    IReadOnlyList<DiagnosticLegacyDat1AcousticCandidate> AcousticCandidates,
    IReadOnlyList<string> Recommendations);

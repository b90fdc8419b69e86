namespace Galvotra.Diagnostics;

/// <summary>
/// Сводка инспекции legacy DAT1.
/// </summary>
public sealed record DiagnosticLegacyDat1Summary(
    int StringHitCount,
    int DistinctStringCount,
    int ClassMarkerCount,
    int AcsModeCount,
    int PlausibleAcsModeCount,
    int AcousticCandidateCount,
    int PlausibleAcousticCandidateCount,
    int SpectrumCandidateCount,
    int SignalCandidateCount,
    int ScalarCandidateCount,
    string? ProbableUnitId,
    string? ProbableUnitName,
    string? EarliestMeasurementTime,
    string? LatestMeasurementTime,
    bool HasConfigurationMarkers,
    bool HasMeasurementCandidates,
    bool HasDiagnosticText);

/// <summary>
/// Строка, найденная в бинарном DAT1.
/// </summary>
public sealed record DiagnosticLegacyDat1StringHit(long Offset, int Length, string Text, string Kind);

/// <summary>
/// Маркер MFC-класса в DAT1 и его вхождения.
/// </summary>
public sealed record DiagnosticLegacyDat1ClassMarker(string Name, int Count, long FirstOffset, long LastOffset);

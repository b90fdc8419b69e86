namespace Galvotra.Diagnostics;

/// <summary>
/// Options for computing RMS-like values directly from old DSP points and joining them with
/// RMS vectors of oscillation parameters from .dat1.
/// </summary>
public sealed record DiagnosticLegacyRmsParameterAnalysisOptions(
    double LeftFrequency = 1.0,
    double RightFrequency = 10000.0,
    double WindowCoefficient = 1.4142135623730951,
    double Tolerance = 0.01,
    IReadOnlyList<double>? ExpectedValues = null,
    IReadOnlyList<int>? TargetPoints = null,
    string PreferredDirection = "Vert",
    string PreferredFrequencyType = "High",
    string PreferredAcsMode = "Ordinary",
    int RequiredUpperFreq = 10000,
    IReadOnlyList<DiagnosticLegacyDat1MeasurementRouteItem>? RouteItems = null);

/// <summary>
/// Compact diagnostic report for comparing old DSP points, metadata and .dat1 RMS vectors.
/// </summary>
public sealed record DiagnosticLegacyRmsParameterAnalysisReport(
    DiagnosticLegacyRmsParameterAnalysisSummary Summary,
    IReadOnlyList<DiagnosticLegacyRmsParameterAnalysisRow> Rows,
    IReadOnlyList<DiagnosticLegacyRmsExpectedMatch> ExpectedMatches,
    IReadOnlyList<DiagnosticLegacyRmsMetadataTargetMatch> MetadataMatches,
    IReadOnlyList<string> Recommendations);

/// <summary>
/// Aggregate counters and calculation settings for RMS parameter analysis.
/// </summary>
public sealed record DiagnosticLegacyRmsParameterAnalysisSummary(
    int ScalarInputCount,
    int SpectrumInputCount,
    int CalculatedSpectrumRmsCount,
    int ExpectedMatchCount,
    int MetadataCandidateCount,
    int MetadataTargetMatchCount,
    double LeftFrequency,
    double RightFrequency,
    double WindowCoefficient,
    double Tolerance);

/*
 * Immutable records that hold a velocity calibration report: a summary of expected values and
 * counts, the list of per-selector results, and text recommendations.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Counts are stored values, not derived from any list, so they stay as the producer set them.
/// </summary>
public sealed record DiagnosticLegacyVelocityCalibrationSummary(
    string ExpectedUnit,
    DateTimeOffset ExpectedDate,
    int ExpectedVelocityCount,
    int SpectrumInputCount,
    int RouteItemCount,
    int CandidateSelectorCount,
    int SelectorResultCount,
    DiagnosticLegacyVelocityCalibrationSelectorResult BestScaleFit,
    DiagnosticLegacyVelocityCalibrationSelectorResult BestAffineFit);

public sealed record DiagnosticLegacyVelocityCalibrationReport(
    DiagnosticLegacyVelocityCalibrationSummary Summary,
    IReadOnlyList<DiagnosticLegacyVelocityCalibrationSelectorResult> SelectorResults,
    IReadOnlyList<string> Recommendations);

/// <summary>
/// Each result holds both a ScaleFit and an AffineFit, so the summary can name its best of each
/// kind using this one type; MatchCount is stored apart from Matches.
/// </summary>
public sealed record DiagnosticLegacyVelocityCalibrationSelectorResult(
    string Selector,
    string Mode,
    string LowHigh,
    int UpperFreq,
    string Units,
    string Scale,
    string Metric,
    int MatchCount,
    DiagnosticLegacyVelocityCalibrationFit ScaleFit,
    DiagnosticLegacyVelocityCalibrationFit AffineFit,
    IReadOnlyList<DiagnosticLegacyVelocityCalibrationMatch> Matches);

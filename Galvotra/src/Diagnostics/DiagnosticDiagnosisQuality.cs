/*
 * Records for the result of dry-run diagnosis quality scoring and of a sanity check. Each has a
 * static Unknown value for when nothing was computed.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Оценка достоверности диагноза dry-run.
/// </summary>
public sealed record DiagnosticDiagnosisQuality(
    double Score,
    DiagnosticDiagnosisQualityLevel Level,
    bool IsReliable,
    string Comment,
    IReadOnlyList<DiagnosticDiagnosisQualityFactor> Factors)
{
    /// <summary>
    /// Scores 0 and is not reliable; Level is Unknown rather than any scored level.
    /// </summary>
    public static DiagnosticDiagnosisQuality Unknown { get; } = new(
        Score: 0,
        Level: DiagnosticDiagnosisQualityLevel.Unknown,
        IsReliable: false,
        Comment: "diagnosis quality не рассчитан",
        Factors: Array.Empty<DiagnosticDiagnosisQualityFactor>());
}

/// <summary>
/// Penalty is the number of points this factor takes from the score of 100.
/// </summary>
public sealed record DiagnosticDiagnosisQualityFactor(
    string Code,
    string Title,
    double Penalty,
    string Details);

/// <summary>
/// Результат sanity-check диагноза dry-run.
/// </summary>
public sealed record DiagnosticDiagnosisSanity(
    bool IsConsistent,
    int ErrorCount,
    int WarningCount,
    int InfoCount,
    string Comment,
    IReadOnlyList<DiagnosticDiagnosisSanityIssue> Issues)
{
    /// <summary>
    /// The placeholder counts as consistent with no issues, so a sanity check that never ran reads
    /// as clean. The quality placeholder, by contrast, is marked unreliable.
    /// </summary>
    public static DiagnosticDiagnosisSanity Unknown { get; } = new(
        true,
        0,
        0,
        0,
        "diagnosis sanity-check не рассчитан",
        Array.Empty<DiagnosticDiagnosisSanityIssue>());
}

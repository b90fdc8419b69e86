/*
 * Scores a dry-run diagnosis from an analysis. Share factors scale a weight by their fraction of
 * all states, and count factors multiply a per-item penalty up to a cap. The penalty sum is taken
 * from 100 and clamped to 0..100. The score then maps to a level, and only High and Medium count
 * as reliable.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

/// <summary>
/// Scores how far a dry-run diagnosis can be trusted, as the prognosis quality does: penalties of the
/// factors are taken from 100; 85 and above is High, from 65 Medium, from 40 Low, else Critical. Without a
/// single calculated state the level is Critical.
/// </summary>
public static class DiagnosticDiagnosisQualityBuilder
{
    public static DiagnosticDiagnosisQuality Build(DiagnosticLegacyDryRunAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        var factors = new List<DiagnosticDiagnosisQualityFactor>();
        // The floor of 1 prevents division by zero in AddShare when the analysis has no states.
        var total = Math.Max(1, analysis.StateTotalCount);
        // Besides this 60-point penalty, zero calculated states also forces the level to Critical
        // whatever the score.
        if (analysis.StateCalculatedCount == 0)
            factors.Add(new("diagnosis.states.none", "Нет рассчитанных состояний", 60, $"Состояний {analysis.StateTotalCount}, рассчитано 0."));
        // Missing and unresolved states are pooled. With 10 states, 2 missing and 1 unresolved,
        // the penalty is 40 × 3 / 10 = 12.
        AddShare(factors, "diagnosis.states.missing", "Состояния без данных", 40, analysis.StateMissingCount + analysis.StateUnresolvedCount, total);
        AddShare(factors, "diagnosis.states.unsupported", "Неподдержанные состояния", 30, analysis.StateUnsupportedCount, total);
        AddShare(factors, "diagnosis.states.manual", "Состояния с ручным вводом", 10, analysis.StateManualCount, total);
        AddCount(factors, "diagnosis.algorithm.unsupported", "Неподдержанные алгоритмы процессоров", 8, 30, analysis.AlgorithmUnsupportedCount);
        AddCount(factors, "diagnosis.algorithm.fallback", "Алгоритмы процессоров рассчитаны через fallback", 2, 12, analysis.AlgorithmFallbackCount);
        AddCount(factors, "diagnosis.compatibility.errors", "Ошибки совместимости legacy-выгрузки", 15, 45, analysis.CompatibilityErrorCount);
        AddCount(factors, "diagnosis.compatibility.warnings", "Предупреждения совместимости legacy-выгрузки", 2, 10, analysis.CompatibilityWarningCount);
        AddCount(factors, "diagnosis.validation.warnings", "Предупреждения валидации", 1, 5, analysis.ValidationWarningCount);

        // Example: penalties of 12 and 6 (three fallbacks × 2) give 82, which is Medium and
        // reliable.
        var score = Math.Clamp(100.0 - factors.Sum(x => x.Penalty), 0.0, 100.0);
        var level = analysis.StateCalculatedCount == 0 ? DiagnosticDiagnosisQualityLevel.Critical
            : score >= 85 ? DiagnosticDiagnosisQualityLevel.High
            : score >= 65 ? DiagnosticDiagnosisQualityLevel.Medium
            : score >= 40 ? DiagnosticDiagnosisQualityLevel.Low
            : DiagnosticDiagnosisQualityLevel.Critical;
        var scoreText = score.ToString("G6", CultureInfo.InvariantCulture);
        var comment = factors.Count == 0
            ? $"diagnosis quality: {level}, score={scoreText}, ограничивающих факторов не найдено"
            : $"diagnosis quality: {level}, score={scoreText}, factors={factors.Count}; top: {string.Join("; ", factors.Take(3).Select(x => x.Code))}";

        return new DiagnosticDiagnosisQuality(
            score,
            level,
            level is DiagnosticDiagnosisQualityLevel.High or DiagnosticDiagnosisQualityLevel.Medium,
            comment,
            factors.OrderByDescending(x => x.Penalty).ThenBy(x => x.Code, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// The penalty is weight × count / total, with a floor of 5. One manual state out of 10 gives
    /// 10 × 1 / 10 = 1, which is raised to 5.
    /// </summary>
    private static void AddShare(List<DiagnosticDiagnosisQualityFactor> factors, string code, string title, double weight, int count, int total)
    {
        if (count > 0)
            factors.Add(new(code, title, Math.Max(5, weight * count / total), $"{count} из {total}."));
    }

    /// <summary>
    /// The penalty is each × count, capped at max. Twenty unsupported algorithms give 8 × 20 = 160,
    /// which is cut to 30.
    /// </summary>
    private static void AddCount(List<DiagnosticDiagnosisQualityFactor> factors, string code, string title, double each, double max, int count)
    {
        if (count > 0)
            factors.Add(new(code, title, Math.Min(max, each * count), $"Количество: {count}."));
    }
}

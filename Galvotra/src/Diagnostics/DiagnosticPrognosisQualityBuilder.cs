/*
 * Scores how far a finished prognosis result can be trusted, on a 0–100 scale. Build first
 * normalizes the history, then runs a fixed chain of Add*Factor steps that each append zero or
 * more penalty factors to one shared list. The score is 100 minus the summed penalties, clamped to
 * 0–100. ResolveLevel turns the score into a level, BuildComment summarizes it, and the factors
 * are returned sorted by penalty (highest first) and then by code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galvotra.Diagnostics;

public static class DiagnosticPrognosisQualityBuilder
{
    public static DiagnosticPrognosisQuality Build(
        DiagnosticPrognosisResult result,
        IReadOnlyList<DiagnosticPrognosisHistoryPoint> history,
        DateTimeOffset requestedDate,
        FaultState? requestedTargetState = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(history);

        // The history, date and horizon steps all read this normalized copy, so their counts and
        // dates refer to distinct dates with a finite severity, not to raw input points.
        var normalizedHistory = NormalizeHistory(history);
        var factors = new List<DiagnosticPrognosisQualityFactor>();

        // The call order fixes the order of entries in the list, and BuildComment reads that order
        // before any sorting.
        AddHistoryFactor(result, normalizedHistory, factors);
        AddDateFactor(normalizedHistory, requestedDate, factors);
        AddModelFactor(result, factors);
        AddHorizonFactor(normalizedHistory, requestedDate, factors);
        AddJumpFactor(result, factors);
        AddDefectGroupFactor(result, factors);
        AddTargetStateFactor(result, requestedTargetState, factors);

        // Example: a supported two-point history (12) built by the LinearFallback model (8) gives
        // 100 - 20 = 80, which ResolveLevel maps to Medium.
        var score = Clamp(100.0 - factors.Sum(x => x.Penalty), 0.0, 100.0);
        var level = ResolveLevel(score, result, factors);
        var comment = BuildComment(level, score, factors);

        // The flag is true only for the High and Medium levels.
        return new DiagnosticPrognosisQuality(
            score,
            level,
            level is DiagnosticDiagnosisQualityLevel.High or DiagnosticDiagnosisQualityLevel.Medium,
            comment,
            factors
                .OrderByDescending(x => x.Penalty)
                .ThenBy(x => x.Code, StringComparer.Ordinal)
                .ToArray());
    }

    private static void AddHistoryFactor(
        DiagnosticPrognosisResult result,
        IReadOnlyList<DiagnosticPrognosisHistoryPoint> history,
        List<DiagnosticPrognosisQualityFactor> factors)
    {
        // An unsupported result is always marked as insufficient history, even with many points.
        // AddModelFactor then adds another 45, so the total penalty is 105 and the score clamps to
        // 0.
        if (!result.IsSupported || history.Count < 2)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.history.insufficient",
                "Недостаточно истории для прогноза",
                60.0,
                $"Точек истории: {history.Count}; минимум для тренда: 2."));
            return;
        }

        // With a supported result, two points cost 12, three or four points cost 6, and five or
        // more cost nothing.
        if (history.Count == 2)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.history.minimal",
                "Минимальная история прогноза",
                12.0,
                "Прогноз построен всего по двум точкам; достоверность тренда ограничена."));
            return;
        }

        if (history.Count < 5)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.history.short",
                "Короткая история прогноза",
                6.0,
                $"Точек истории: {history.Count}; желательно иметь больше точек для устойчивого прогноза."));
        }
    }

    private static void AddDateFactor(
        IReadOnlyList<DiagnosticPrognosisHistoryPoint> history,
        DateTimeOffset requestedDate,
        List<DiagnosticPrognosisQualityFactor> factors)
    {
        // Without any point there is no last date to compare against.
        if (history.Count == 0)
            return;

        // Only the calendar date in the value's own offset is kept, so the time of day does not
        // change the comparison.
        var requested = DateOnly.FromDateTime(requestedDate.Date);
        var lastHistory = history[^1].Date;

        // A target equal to the last history date also counts as not in the future.
        if (requested <= lastHistory)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.date.notFuture",
                "Целевая дата не позже последней точки истории",
                15.0,
                $"target={requested:yyyy-MM-dd}, lastHistory={lastHistory:yyyy-MM-dd}. Это не прогноз вперед, а пересчет внутри истории."));
        }
    }

    private static void AddModelFactor(
        DiagnosticPrognosisResult result,
        List<DiagnosticPrognosisQualityFactor> factors)
    {
        if (!result.IsSupported)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.model.unsupported",
                "Модель прогноза не поддержана",
                45.0,
                result.Comment));
            return;
        }

        // The two name checks are independent and ignore case. A supported result with any other
        // model name gets no model penalty.
        if (result.ModelName.Equals("LinearFallback", StringComparison.OrdinalIgnoreCase))
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.model.fallback",
                "Прогноз построен fallback-моделью",
                8.0,
                "model/polyPower не применился, использован линейный fallback."));
        }

        if (result.ModelName.Equals("AlreadyReached", StringComparison.OrdinalIgnoreCase))
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.model.alreadyReached",
                "Целевое состояние уже достигнуто",
                3.0,
                "Дата прогноза совпадает с текущей точкой, потому что целевой уровень уже достигнут."));
        }
    }

    private static void AddHorizonFactor(
        IReadOnlyList<DiagnosticPrognosisHistoryPoint> history,
        DateTimeOffset requestedDate,
        List<DiagnosticPrognosisQualityFactor> factors)
    {
        if (history.Count < 2)
            return;

        var first = history[0].Date;
        var last = history[^1].Date;
        // The span has a floor of one day so that the ratio below never divides by zero.
        var historySpanDays = Math.Max(1, last.DayNumber - first.DayNumber);

        var requested = DateOnly.FromDateTime(requestedDate.Date);
        var aheadDays = requested.DayNumber - last.DayNumber;

        // Targets on or before the last point get no horizon penalty here; AddDateFactor has
        // already penalized them.
        if (aheadDays <= 0)
            return;

        var ratio = aheadDays / (double)historySpanDays;

        // Example: a 10-day history with a target 80 days ahead gives ratio 8, and 10×8 = 80 is
        // clamped to 35. At 30 days ahead the ratio is 3, which costs a flat 10. A ratio of
        // exactly 5 falls in the 10-point band, and exactly 2 costs nothing.
        if (ratio > 5)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.horizon.long",
                "Горизонт прогноза сильно больше истории",
                Clamp(10.0 * ratio, 15.0, 35.0),
                $"История {historySpanDays} дн., прогноз вперед {aheadDays} дн., отношение={Format(ratio)}."));
        }
        else if (ratio > 2)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.horizon.extended",
                "Горизонт прогноза больше истории",
                10.0,
                $"История {historySpanDays} дн., прогноз вперед {aheadDays} дн., отношение={Format(ratio)}."));
        }
    }

    private static void AddJumpFactor(
        DiagnosticPrognosisResult result,
        List<DiagnosticPrognosisQualityFactor> factors)
    {
        // Example: a current severity of 1.0 and a forecast of 3.0 give a jump of 2, so the
        // penalty is 16. A NaN jump fails the comparison and adds nothing.
        var jump = Math.Abs(result.ForecastSeverity - result.CurrentSeverity);

        if (jump >= 1.5)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.severity.jump",
                "Прогноз содержит большой скачок severity",
                Clamp(jump * 8.0, 12.0, 30.0),
                $"currentSeverity={Format(result.CurrentSeverity)}, forecastSeverity={Format(result.ForecastSeverity)}, jump={Format(jump)}."));
        }

        // The speed is checked separately from the jump. A slope of ±1.5/day costs 15, and any
        // slope above 3/day is capped at 30.
        if (Math.Abs(result.SlopePerDay) > 1.0)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.slope.fast",
                "Очень быстрый тренд severity",
                Clamp(Math.Abs(result.SlopePerDay) * 10.0, 10.0, 30.0),
                $"slope={Format(result.SlopePerDay)}/day."));
        }
    }

    private static void AddDefectGroupFactor(
        DiagnosticPrognosisResult result,
        List<DiagnosticPrognosisQualityFactor> factors)
    {
        // A null group list is treated as empty, so the counts below are safe.
        var groups = result.DefectGroups ?? Array.Empty<DiagnosticDefectGroupPrognosis>();

        // This penalty applies only when the forecast state is something other than None.
        if (result.State != FaultState.None && groups.Count == 0)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.defectGroups.none",
                "Прогноз состояния без групп дефектов",
                8.0,
                $"ForecastState={result.State}, но defect-group prognosis отсутствует."));
        }

        // Each unsupported group costs 4, and the cap of 20 is reached at five groups.
        var unsupportedCount = groups.Count(x => !x.IsSupported);

        if (unsupportedCount > 0)
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.defectGroups.unsupported",
                "Есть группы дефектов без поддержанного прогноза",
                Clamp(4.0 * unsupportedCount, 4.0, 20.0),
                $"Неподдержанных групп: {unsupportedCount} из {groups.Count}."));
        }
    }

    private static void AddTargetStateFactor(
        DiagnosticPrognosisResult result,
        FaultState? requestedTargetState,
        List<DiagnosticPrognosisQualityFactor> factors)
    {
        // This check is skipped when there is no target or when the result is unsupported, since
        // the unsupported case is already penalized by the model and history steps.
        if (requestedTargetState is null || !result.IsSupported)
            return;

        // States are compared by their DiagnosticPrognosisModel.Severity ranks, so a forecast at
        // or above the target's rank counts as reached.
        if (DiagnosticPrognosisModel.Severity(result.State) < DiagnosticPrognosisModel.Severity(requestedTargetState.Value))
        {
            factors.Add(new DiagnosticPrognosisQualityFactor(
                "prognosis.target.notReached",
                "Целевое состояние не достигнуто в прогнозе",
                25.0,
                $"targetState={requestedTargetState}, forecastState={result.State}."));
        }
    }

    private static DiagnosticDiagnosisQualityLevel ResolveLevel(
        double score,
        DiagnosticPrognosisResult result,
        IReadOnlyList<DiagnosticPrognosisQualityFactor> factors)
    {
        // These cases can never rise above Low and need 45 rather than 40 to reach it. The
        // 60-point insufficient-history penalty on its own already leaves at most 40, so such
        // results end up Critical.
        if (!result.IsSupported || factors.Any(x => x.Code is "prognosis.history.insufficient" or "prognosis.model.unsupported"))
            return score >= 45.0 ? DiagnosticDiagnosisQualityLevel.Low : DiagnosticDiagnosisQualityLevel.Critical;

        // Thresholds: 85 and above is High, 65 is Medium, 40 is Low, and anything lower is
        // Critical.
        if (score >= 85.0)
            return DiagnosticDiagnosisQualityLevel.High;

        if (score >= 65.0)
            return DiagnosticDiagnosisQualityLevel.Medium;

        if (score >= 40.0)
            return DiagnosticDiagnosisQualityLevel.Low;

        return DiagnosticDiagnosisQualityLevel.Critical;
    }

    private static string BuildComment(
        DiagnosticDiagnosisQualityLevel level,
        double score,
        IReadOnlyList<DiagnosticPrognosisQualityFactor> factors)
    {
        // An empty list means the score is 100, so the level here is High.
        if (factors.Count == 0)
            return $"prognosis quality: {level}, score={Format(score)}, ограничивающих факторов не найдено";

        // The factors are not sorted yet at this point, so "top" lists the first three codes in
        // the order the Add steps appended them.
        var top = string.Join("; ", factors.Take(3).Select(x => x.Code));
        return $"prognosis quality: {level}, score={Format(score)}, factors={factors.Count}; top: {top}";
    }

    private static IReadOnlyList<DiagnosticPrognosisHistoryPoint> NormalizeHistory(
        IReadOnlyList<DiagnosticPrognosisHistoryPoint> history)
    {
        // Points whose severity is NaN or infinite are dropped. Of several points on the same
        // date, the one with the highest severity is kept, and the result is in ascending date
        // order.
        return history
            .Where(x => double.IsFinite(x.SeverityScore))
            .GroupBy(x => x.Date)
            .Select(g => g.OrderByDescending(x => x.SeverityScore).First())
            .OrderBy(x => x.Date)
            .ToArray();
    }

    private static double Clamp(double value, double min, double max)
    {
        // A non-finite value maps to the upper bound, so an undefined penalty counts as the
        // largest allowed one.
        if (!double.IsFinite(value))
            return max;

        return Math.Clamp(value, min, max);
    }

    private static string Format(double value)
    {
        // The invariant culture keeps a dot as the decimal separator in comments regardless of
        // machine locale. Non-finite values become an empty string.
        return double.IsFinite(value)
            ? value.ToString("G6", CultureInfo.InvariantCulture)
            : string.Empty;
    }
}

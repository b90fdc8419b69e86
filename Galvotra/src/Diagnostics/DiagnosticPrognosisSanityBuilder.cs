/*
 * Runs consistency checks over a finished prognosis result and its history and returns a sanity
 * report. Build reuses the result's quality or computes it, then four checkers append to one
 * shared issue list in turn: forecast state against quality, target date against the last history
 * point, the requested target state, and the spread among defect groups. The issues are then
 * sorted, counted per severity and summarised into one comment. The report counts as consistent
 * only when no error-severity issue was raised.
 */
namespace Galvotra.Diagnostics;

public static class DiagnosticPrognosisSanityBuilder
{
    public static DiagnosticPrognosisSanity Build(
        DiagnosticPrognosisResult result,
        IReadOnlyList<DiagnosticPrognosisHistoryPoint> history,
        DateTimeOffset requestedDate,
        FaultState? requestedTargetState = null)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(history);

        // Quality attached to the result is reused; only when it is missing is it rebuilt from the
        // same inputs, so the checks below judge the quality the caller would also see.
        var quality = result.Quality ?? DiagnosticPrognosisQualityBuilder.Build(result, history, requestedDate, requestedTargetState);
        var issues = new List<DiagnosticPrognosisSanityIssue>();

        AddQualityStateIssues(result, quality, issues);
        AddDateIssues(history, requestedDate, result, quality, issues);

        AddTargetStateIssues(result, requestedTargetState, quality, issues);
        AddDefectGroupIssues(result, quality, issues);

        // The highest severity enum value comes first, and ties are broken by ordinal code and
        // then case-insensitive group, so the order is deterministic and BuildComment's top three
        // follow it.
        var sortedIssues = issues
            .OrderByDescending(x => x.Severity)
            .ThenBy(x => x.Code, StringComparer.Ordinal)
            .ThenBy(x => x.DefectGroup, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var errorCount = sortedIssues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);
        var warningCount = sortedIssues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning);
        var infoCount = sortedIssues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Info);
        var comment = BuildComment(errorCount, warningCount, infoCount, sortedIssues);

        // Warnings and info never affect IsConsistent; only errors do.
        return new DiagnosticPrognosisSanity(
            IsConsistent: errorCount == 0,
            ErrorCount: errorCount,
            WarningCount: warningCount,
            InfoCount: infoCount,
            Comment: comment,
            Issues: sortedIssues);
    }

    private static void AddQualityStateIssues(
        DiagnosticPrognosisResult result,
        DiagnosticPrognosisQuality quality,
        List<DiagnosticPrognosisSanityIssue> issues)
    {
        // Only a High forecast paired with a Low or VeryLow quality level is treated as an error.
        var riskyHigh = result.State == FaultState.High &&
            (quality.Level == DiagnosticDiagnosisQualityLevel.Low ||
             quality.Level == DiagnosticDiagnosisQualityLevel.VeryLow);

        if (riskyHigh)
        {
            issues.Add(new DiagnosticPrognosisSanityIssue(
                DiagnosisParameterImportIssueSeverity.Error,
                "prognosis.sanity.highState.lowQuality",
                "Высокий прогноз при низком качестве прогноза",
                $"ForecastState=High, quality={quality.Level}, score={Format(quality.Score)}. Прогноз требует ручной сверки истории и модели.",
                result.State,
                quality.Level,
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity));
        }

        // This check is independent of the one above, so a single result can yield both the error
        // and this info issue.
        if (result.State != FaultState.None && !quality.IsReliable)
        {
            issues.Add(new DiagnosticPrognosisSanityIssue(
                DiagnosisParameterImportIssueSeverity.Info,
                "prognosis.sanity.nonNormal.unreliableQuality",
                "Ненормальный прогноз при ограниченной достоверности",
                $"ForecastState={result.State}, quality={quality.Level}. Это не отменяет прогноз, но требует проверки quality-факторов.",
                result.State,
                quality.Level,
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity));
        }
    }

    private static void AddDateIssues(
        IReadOnlyList<DiagnosticPrognosisHistoryPoint> history,
        DateTimeOffset requestedDate,
        DiagnosticPrognosisResult result,
        DiagnosticPrognosisQuality quality,
        List<DiagnosticPrognosisSanityIssue> issues)
    {
        // Points with a NaN or infinite score are dropped before the latest date is taken; if none
        // remain, no date issue is raised.
        var ordered = history
            .Where(x => double.IsFinite(x.SeverityScore))
            .OrderBy(x => x.Date)
            .ToArray();

        if (ordered.Length == 0)
        {
            return;
        }

        // The target is reduced to the calendar date in the DateTimeOffset's own offset. Because
        // the test is <=, a target on the same day as the last history point already triggers the
        // warning.
        var requested = DateOnly.FromDateTime(requestedDate.Date);
        var last = ordered[^1].Date;

        if (requested <= last)
        {
            issues.Add(new DiagnosticPrognosisSanityIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "prognosis.sanity.date.notFuture",
                "Целевая дата не позже последней точки истории",
                $"target={requested:yyyy-MM-dd}, lastHistory={last:yyyy-MM-dd}. Прогноз вперед фактически не выполнялся.",
                result.State,
                quality.Level,
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity));
        }
    }

    private static void AddTargetStateIssues(
        DiagnosticPrognosisResult result,
        FaultState? requestedTargetState,
        DiagnosticPrognosisQuality quality,
        List<DiagnosticPrognosisSanityIssue> issues)
    {
        // Target-state checks apply only when the caller asked for a target state.
        if (!requestedTargetState.HasValue)
        {
            return;
        }

        // For an unsupported result an error is recorded and the severity comparison below is
        // skipped.
        if (!result.IsSupported)
        {
            issues.Add(new DiagnosticPrognosisSanityIssue(
                DiagnosisParameterImportIssueSeverity.Error,
                "prognosis.sanity.target.unsupported",
                "Дата достижения целевого состояния не рассчитана",
                $"targetState={requestedTargetState}, prognosis unsupported: {result.Comment}",
                result.State,
                quality.Level,
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity));
            return;
        }

        // States are compared through DiagnosticPrognosisModel.Severity rather than by enum value;
        // the warning is raised when the forecast ranks below the requested target.
        if (DiagnosticPrognosisModel.Severity(result.State) < DiagnosticPrognosisModel.Severity(requestedTargetState.Value))
        {
            issues.Add(new DiagnosticPrognosisSanityIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "prognosis.sanity.target.notReached",
                "Прогноз не достигает целевого состояния",
                $"targetState={requestedTargetState}, forecastState={result.State}, forecastSeverity={Format(result.ForecastSeverity)}.",
                result.State,
                quality.Level,
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity));
        }
    }

    private static void AddDefectGroupIssues(
        DiagnosticPrognosisResult result,
        DiagnosticPrognosisQuality quality,
        List<DiagnosticPrognosisSanityIssue> issues)
    {
        // A null group list is treated as empty. Groups whose forecast severity is zero, negative
        // or NaN fail the > 0 test and are dropped, and the rest are sorted strongest first.
        var groups = (result.DefectGroups ?? Array.Empty<DiagnosticDefectGroupPrognosis>())
            .Where(x => x.ForecastSeverity > 0)
            .OrderByDescending(x => x.ForecastSeverity)
            .ToArray();

        // A non-None state with no positive group yields a warning that names no group, and the
        // closeness check is skipped.
        if (result.State != FaultState.None && groups.Length == 0)
        {
            issues.Add(new DiagnosticPrognosisSanityIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "prognosis.sanity.nonNormal.noDefectGroups",
                "Ненормальный прогноз без групп дефектов",
                $"ForecastState={result.State}, but defect-group prognosis отсутствует.",
                result.State,
                quality.Level,
                null,
                result.ForecastSeverity));
            return;
        }

        // With fewer than two groups there is nothing to compare.
        if (groups.Length <= 1)
        {
            return;
        }

        var top = groups[0];
        // Close means within 15% of the top group. With a top of 0.80 the threshold is 0.68, so a
        // group at 0.70 counts and one at 0.60 does not.
        var close = groups
            .Skip(1)
            .Where(x => x.ForecastSeverity >= top.ForecastSeverity * 0.85)
            .ToArray();

        if (close.Length == 0)
        {
            return;
        }

        // At most three close groups are listed in the text, though all of them were counted when
        // deciding to raise the issue.
        var closeText = string.Join(", ", close.Take(3).Select(x => $"{x.Group}:{Format(x.ForecastSeverity)}"));
        issues.Add(new DiagnosticPrognosisSanityIssue(
            DiagnosisParameterImportIssueSeverity.Info,
            "prognosis.sanity.group.closeForecasts",
            "Несколько групп дефектов имеют близкий прогноз",
            $"Основная группа {top.Group}:{Format(top.ForecastSeverity)}, близкие группы: {closeText}.",
            result.State,
            quality.Level,
            top.Group,
            top.ForecastSeverity));
    }

    /// <summary>
    /// Relies on issues already being in sorted order, so the three codes it names are the most
    /// severe ones.
    /// </summary>
    private static string BuildComment(int errorCount, int warningCount, int infoCount, IReadOnlyList<DiagnosticPrognosisSanityIssue> issues)
    {
        if (issues.Count == 0)
        {
            return "prognosis sanity-check: противоречий и сомнительных признаков не найдено";
        }

        var top = string.Join("; ", issues.Take(3).Select(x => x.Code));
        return $"prognosis sanity-check: {errorCount} error, {warningCount} warning, {infoCount} info; top: {top}";
    }

    private static string Format(double value)
    {
        // Non-finite values render as an empty string. Finite ones use six significant digits in
        // invariant culture, so 0.123456789 becomes "0.123457".
        if (!double.IsFinite(value))
        {
            return string.Empty;
        }

        return value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
    }
}

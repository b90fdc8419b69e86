/*
 * Turns a prognosis result into a readable explanation: per-group trend notes, a list of flagged
 * rules, a primary reason, reason lines and a one-sentence summary. Build fills in Unknown for
 * missing quality or sanity data and builds the groups first. The rules are derived from those
 * groups, and the primary reason from both groups and rules; reasons and summary come last because
 * they embed the primary reason. Numbers are rendered by Format in invariant culture, so the text
 * reads the same on any locale.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

/// <summary>
/// Формирует понятное объяснение прогноза состояния по группам дефектов.
/// </summary>
public static class DiagnosticPrognosisExplanationBuilder
{
    /// <summary>
    /// Строит объяснение прогноза.
    /// </summary>
    public static DiagnosticPrognosisExplanation Build(DiagnosticPrognosisResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Missing quality and sanity are replaced with Unknown, so the later steps can read
        // IsReliable, Level and IsConsistent without null checks.
        var quality = result.Quality ?? DiagnosticPrognosisQuality.Unknown;
        var sanity = result.Sanity ?? DiagnosticPrognosisSanity.Unknown;
        // BuildGroups and BuildRules are lazy iterators; materialising them avoids re-running
        // them, since both lists are indexed and enumerated several times below.
        var groups = BuildGroups(result).ToArray();
        var rules = BuildRules(result, quality, sanity, groups).ToArray();
        // Falls back to the first defect group in input order when the result names no primary
        // group, and is null when there are no groups at all.
        var primaryGroup = result.PrimaryDefectGroup?.Group ?? groups.FirstOrDefault()?.Group;
        // Picks the defect with the highest SeverityScore, and on ties the smallest
        // DiagnosisParameterId, with defects lacking an id sorted last. It reads only the result's
        // own primary group, never the fallback group, so it is null when PrimaryDefectGroup or
        // its TopDefects is null.
        var primaryDefect = result.PrimaryDefectGroup
            ?.TopDefects
            ?.OrderByDescending(x => x.SeverityScore)
            .ThenBy(x => x.DiagnosisParameterId ?? int.MaxValue)
            .FirstOrDefault()
            ?.Name;
        // Must run after BuildRules, because when there are no groups the reason falls back to the
        // title of the first rule.
        var primaryReason = ResolvePrimaryReason(result, quality, sanity, groups, rules);
        var reasons = BuildReasons(result, quality, sanity, groups, rules, primaryReason).ToArray();
        var summary = BuildSummary(result, quality, sanity, primaryGroup, primaryDefect, primaryReason);

        return new DiagnosticPrognosisExplanation(
            result.State,
            summary,
            primaryReason,
            primaryGroup,
            primaryDefect,
            result.CurrentSeverity,
            result.ForecastSeverity,
            result.SlopePerDay,
            quality.Level,
            quality.IsReliable,
            sanity.IsConsistent,
            reasons,
            groups,
            rules);
    }

    private static IEnumerable<DiagnosticPrognosisExplanationGroup> BuildGroups(DiagnosticPrognosisResult result)
    {
        foreach (var group in result.DefectGroups ?? Array.Empty<DiagnosticDefectGroupPrognosis>())
        {
            // A slope must exceed 0.05 per day in either direction to count as a trend. Exactly
            // 0.05 and NaN both fall through to stable.
            var trend = group.SlopePerDay switch
            {
                > 0.05 => "растущий тренд",
                < -0.05 => "снижающийся тренд",
                _ => "стабильный тренд",
            };
            // Non-finite severities come out as empty text here, e.g. "current=," for NaN.
            var comment = $"{group.Group}: {trend}, current={Format(group.CurrentSeverity)}, forecast={Format(group.ForecastSeverity)}, model={group.ModelName}, history={group.HistoryCount}";
            yield return new DiagnosticPrognosisExplanationGroup(
                group.Group,
                group.CurrentState,
                group.ForecastState,
                group.CurrentSeverity,
                group.ForecastSeverity,
                group.SlopePerDay,
                group.HistoryCount,
                group.ModelName,
                comment,
                group.TopDefects ?? Array.Empty<DiagnosticStateContribution>());
        }
    }

    private static IEnumerable<DiagnosticPrognosisExplanationRule> BuildRules(
        DiagnosticPrognosisResult result,
        DiagnosticPrognosisQuality quality,
        DiagnosticPrognosisSanity sanity,
        IReadOnlyList<DiagnosticPrognosisExplanationGroup> groups)
    {
        // Rules are yielded in a fixed order. That order decides which rule's title can become the
        // primary reason and which five rules appear among the reasons.
        if (!result.IsSupported)
        {
            yield return new DiagnosticPrognosisExplanationRule(
                DiagnosisParameterImportIssueSeverity.Error,
                "prognosis.explanation.unsupported",
                "Прогноз не рассчитан",
                result.Comment,
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity);
        }

        // High and Medium are mutually exclusive here; any other state adds no state rule.
        if (result.State == FaultState.High)
        {
            yield return new DiagnosticPrognosisExplanationRule(
                DiagnosisParameterImportIssueSeverity.Warning,
                "prognosis.explanation.high",
                "Прогнозируется высокое состояние",
                $"forecastSeverity={Format(result.ForecastSeverity)}, slope={Format(result.SlopePerDay)}/day.",
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity);
        }
        else if (result.State == FaultState.Medium)
        {
            yield return new DiagnosticPrognosisExplanationRule(
                DiagnosisParameterImportIssueSeverity.Info,
                "prognosis.explanation.medium",
                "Прогнозируется среднее состояние",
                $"forecastSeverity={Format(result.ForecastSeverity)}, slope={Format(result.SlopePerDay)}/day.",
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity);
        }

        // Checks the magnitude of the slope, so a fast fall such as -0.3 per day is flagged just
        // like a fast rise.
        if (Math.Abs(result.SlopePerDay) > 0.25)
        {
            yield return new DiagnosticPrognosisExplanationRule(
                DiagnosisParameterImportIssueSeverity.Warning,
                "prognosis.explanation.fastTrend",
                "Быстрый тренд severity",
                "slope=" + Format(result.SlopePerDay) + "/day.",
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity);
        }

        if (!quality.IsReliable)
        {
            // Unknown or Low quality escalates the rule to Error; any other unreliable level stays
            // a Warning.
            yield return new DiagnosticPrognosisExplanationRule(
                quality.Level is DiagnosticDiagnosisQualityLevel.Unknown or DiagnosticDiagnosisQualityLevel.Low
                    ? DiagnosisParameterImportIssueSeverity.Error
                    : DiagnosisParameterImportIssueSeverity.Warning,
                "prognosis.explanation.lowQuality",
                "Достоверность прогноза ограничена",
                quality.Comment,
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity);
        }

        if (!sanity.IsConsistent)
        {
            yield return new DiagnosticPrognosisExplanationRule(
                DiagnosisParameterImportIssueSeverity.Error,
                "prognosis.explanation.sanityReview",
                "Sanity-check требует ручной проверки",
                sanity.Comment,
                result.PrimaryDefectGroup?.Group,
                result.ForecastSeverity);
        }

        // Only groups with a positive forecast compete, and at most three of them are listed.
        var topGroups = groups
            .Where(x => x.ForecastSeverity > 0)
            .OrderByDescending(x => x.ForecastSeverity)
            .Take(3)
            .ToArray();
        // Fires when the runner-up reaches at least 85% of the top forecast. For example, a top of
        // 10 with a second of 8.5 triggers the rule, while 8.4 does not.
        if (topGroups.Length > 1 && topGroups[1].ForecastSeverity >= topGroups[0].ForecastSeverity * 0.85)
        {
            yield return new DiagnosticPrognosisExplanationRule(
                DiagnosisParameterImportIssueSeverity.Info,
                "prognosis.explanation.multiGroup",
                "Несколько групп дефектов имеют близкий прогноз",
                string.Join("; ", topGroups.Select(x => x.Group + "=" + Format(x.ForecastSeverity))),
                topGroups[0].Group,
                topGroups[0].ForecastSeverity);
        }

        var primaryGroup = result.PrimaryDefectGroup;
        if (primaryGroup != null)
        {
            yield return new DiagnosticPrognosisExplanationRule(
                DiagnosisParameterImportIssueSeverity.Info,
                "prognosis.explanation.primaryGroup",
                "Определена основная группа прогноза",
                $"{primaryGroup.Group}: current={Format(primaryGroup.CurrentSeverity)}, forecast={Format(primaryGroup.ForecastSeverity)}, slope={Format(primaryGroup.SlopePerDay)}/day.",
                primaryGroup.Group,
                primaryGroup.ForecastSeverity);
        }
    }

    /// <summary>
    /// Returns the first matching reason in this priority: unsupported, inconsistent sanity,
    /// unreliable quality, named primary group, first group, first rule title, then the default
    /// text.
    /// </summary>
    private static string ResolvePrimaryReason(
        DiagnosticPrognosisResult result,
        DiagnosticPrognosisQuality quality,
        DiagnosticPrognosisSanity sanity,
        IReadOnlyList<DiagnosticPrognosisExplanationGroup> groups,
        IReadOnlyList<DiagnosticPrognosisExplanationRule> rules)
    {
        if (!result.IsSupported)
        {
            return "прогноз не рассчитан";
        }

        if (!sanity.IsConsistent)
        {
            return "прогноз требует ручной sanity-проверки";
        }

        if (!quality.IsReliable)
        {
            return "достоверность прогноза ограничена";
        }

        var primaryGroup = result.PrimaryDefectGroup;
        if (primaryGroup != null)
        {
            return "основной вклад прогноза: " + primaryGroup.Group;
        }

        if (groups.Count > 0)
        {
            // groups[0] is the first group in input order, not necessarily the one with the
            // highest severity.
            return "основной вклад прогноза: " + groups[0].Group;
        }

        if (rules.Count > 0)
        {
            return rules[0].Title;
        }

        return "ограничивающих факторов прогноза не найдено";
    }

    private static IEnumerable<string> BuildReasons(
        DiagnosticPrognosisResult result,
        DiagnosticPrognosisQuality quality,
        DiagnosticPrognosisSanity sanity,
        IReadOnlyList<DiagnosticPrognosisExplanationGroup> groups,
        IReadOnlyList<DiagnosticPrognosisExplanationRule> rules,
        string primaryReason)
    {
        // Yields the primary reason and four fixed status lines, then an optional group-count line
        // and up to five rule lines, so at most ten lines in total.
        yield return primaryReason;
        yield return $"state={result.State}, currentSeverity={Format(result.CurrentSeverity)}, forecastSeverity={Format(result.ForecastSeverity)}, slope={Format(result.SlopePerDay)}/day";
        yield return $"quality={quality.Level}, score={Format(quality.Score)}, reliable={quality.IsReliable}";
        yield return $"sanity={(sanity.IsConsistent ? "consistent" : "needs review")}, errors={sanity.ErrorCount}, warnings={sanity.WarningCount}";

        if (groups.Count > 0)
        {
            // "primary" here is the first group in input order, which may differ from the result's
            // PrimaryDefectGroup.
            yield return $"defectGroups={groups.Count}, primary={groups[0].Group}";
        }

        foreach (var rule in rules.Take(5))
        {
            yield return rule.Code + ": " + rule.Title;
        }
    }

    private static string BuildSummary(
        DiagnosticPrognosisResult result,
        DiagnosticPrognosisQuality quality,
        DiagnosticPrognosisSanity sanity,
        string? primaryGroup,
        string? primaryDefect,
        string primaryReason)
    {
        // Whitespace-only names are treated as missing, just like null.
        var group = string.IsNullOrWhiteSpace(primaryGroup) ? "без основной группы дефекта" : "основная группа: " + primaryGroup;
        var defect = string.IsNullOrWhiteSpace(primaryDefect) ? string.Empty : ", основной дефект: " + primaryDefect;
        // The manual-check suffix is added when either quality is unreliable or sanity is
        // inconsistent.
        var quality_part = quality.IsReliable && sanity.IsConsistent ? string.Empty : "; требуется ручная сверка quality/sanity";
        // For example, a current severity of 0.4 and a forecast of 0.7 render as "severity 0.4 ->
        // 0.7".
        return $"Прогноз: {result.State}, severity {Format(result.CurrentSeverity)} -> {Format(result.ForecastSeverity)}, {group}{defect}. Причина: {primaryReason}{quality_part}.";
    }

    private static string Format(double value)
    {
        // NaN and infinities become empty text rather than "NaN" or the infinity symbol.
        if (!double.IsFinite(value))
        {
            return string.Empty;
        }

        // G6 keeps at most six significant digits with a dot separator, so 0.123456789 becomes
        // "0.123457".
        return value.ToString("G6", CultureInfo.InvariantCulture);
    }
}

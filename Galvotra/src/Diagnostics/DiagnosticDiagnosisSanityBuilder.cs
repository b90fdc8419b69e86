/*
 * Runs a fixed series of consistency checks over a finished dry-run analysis and packs what they
 * find into a DiagnosticDiagnosisSanity result. Build is the only entry point: it passes one
 * shared issue list to five private check methods, and each may append issues based on the
 * analysis state, its quality, its diagnosis summary and its state counters. Build then sorts the
 * list and counts it by severity. BuildComment turns the sorted list into a one-line summary.
 * Format renders scores with the invariant culture so the Details text does not depend on the
 * machine's locale.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;


public static class DiagnosticDiagnosisSanityBuilder
{
    /// <summary>
    /// The checks do not depend on one another, so their order only decides the insertion order
    /// before sorting. The result is consistent whenever there are no Error issues, however many
    /// warnings or infos there are. Issues are sorted by the numeric value of Severity
    /// (descending), then by Code (ordinal), then by DefectGroup (ignoring case).
    /// </summary>
    public static DiagnosticDiagnosisSanity Build(DiagnosticLegacyDryRunAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        var issues = new List<DiagnosticDiagnosisSanityIssue>();

        AddStateQualityConsistency(analysis, issues);
        AddStateSummaryConsistency(analysis, issues);
        AddIssueStateConsistency(analysis, issues);
        AddDefectGroupConsistency(analysis, issues);
        AddQualityConsistency(analysis, issues);

        var ordered = issues
            .OrderByDescending(x => x.Severity)
            .ThenBy(x => x.Code, StringComparer.Ordinal)
            .ThenBy(x => x.DefectGroup, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Only the three listed severities are counted. An issue with any other severity value
        // still stays in Issues.
        var errorCount = ordered.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);
        var warningCount = ordered.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning);
        var infoCount = ordered.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Info);
        var comment = BuildComment(errorCount, warningCount, infoCount, ordered);

        return new DiagnosticDiagnosisSanity(
            IsConsistent: errorCount == 0,
            ErrorCount: errorCount,
            WarningCount: warningCount,
            InfoCount: infoCount,
            Comment: comment,
            Issues: ordered);
    }

    /// <summary>
    /// These two checks can both fire on one analysis. For example, a High state with Low quality
    /// gives the Error here, and if that quality is also not reliable it gives the Info below as
    /// well.
    /// </summary>
    private static void AddStateQualityConsistency(
        DiagnosticLegacyDryRunAnalysis analysis,
        List<DiagnosticDiagnosisSanityIssue> issues)
    {
        if (analysis.State == FaultState.High
            && analysis.Quality.Level is DiagnosticDiagnosisQualityLevel.Medium or DiagnosticDiagnosisQualityLevel.Low)
        {
            issues.Add(new DiagnosticDiagnosisSanityIssue(
                Severity: DiagnosisParameterImportIssueSeverity.Error,
                Code: "sanity.highState.lowQuality",
                Title: "Высокий диагноз получен при низкой достоверности",
                Details: $"Итоговое состояние High, но quality={analysis.Quality.Level}, score={Format(analysis.Quality.Score)}. Результат требует ручной сверки входов, fallback и unsupported-конструкций.",
                State: analysis.State,
                QualityLevel: analysis.Quality.Level,
                DefectGroup: analysis.DiagnosisSummary.TechnicalConclusion?.PrimaryGroup,
                SeverityScore: analysis.DiagnosisSummary.MaxSeverityScore));
        }

        // Applies to every non-None state, not only High, and depends on Quality.IsReliable rather
        // than on the level.
        if (analysis.State != FaultState.None && !analysis.Quality.IsReliable)
        {
            issues.Add(new DiagnosticDiagnosisSanityIssue(
                Severity: DiagnosisParameterImportIssueSeverity.Info,
                Code: "sanity.nonNormal.unreliableQuality",
                Title: "Ненормальный диагноз при ограниченной достоверности",
                Details: $"Итоговое состояние {analysis.State}, quality={analysis.Quality.Level}. Это не отменяет диагноз, но требует проверки факторов качества.",
                State: analysis.State,
                QualityLevel: analysis.Quality.Level,
                DefectGroup: analysis.DiagnosisSummary.TechnicalConclusion?.PrimaryGroup,
                SeverityScore: analysis.DiagnosisSummary.MaxSeverityScore));
        }
    }

    /// <summary>
    /// Compares the overall State with the summary built from defect contributions. Each of the
    /// three conditions is tested on its own.
    /// </summary>
    private static void AddStateSummaryConsistency(
        DiagnosticLegacyDryRunAnalysis analysis,
        List<DiagnosticDiagnosisSanityIssue> issues)
    {
        if (analysis.DiagnosisSummary.State != analysis.State)
        {
            issues.Add(new DiagnosticDiagnosisSanityIssue(
                Severity: DiagnosisParameterImportIssueSeverity.Warning,
                Code: "sanity.state.summaryMismatch",
                Title: "Итоговое состояние и diagnosis summary расходятся",
                Details: $"Analysis.State={analysis.State}, DiagnosisSummary.State={analysis.DiagnosisSummary.State}.",
                State: analysis.State,
                QualityLevel: analysis.Quality.Level,
                DefectGroup: analysis.DiagnosisSummary.TechnicalConclusion?.PrimaryGroup,
                SeverityScore: analysis.DiagnosisSummary.MaxSeverityScore));
        }

        if (analysis.State != FaultState.None && analysis.DiagnosisSummary.ContributingStateCount == 0)
        {
            issues.Add(new DiagnosticDiagnosisSanityIssue(
                Severity: DiagnosisParameterImportIssueSeverity.Warning,
                Code: "sanity.state.noContributions",
                Title: "Итоговое состояние ненормальное, но defect contributions отсутствуют",
                Details: $"State={analysis.State}, contributingStates=0. Нужна проверка aggregation/trace.",
                State: analysis.State,
                QualityLevel: analysis.Quality.Level,
                DefectGroup: analysis.DiagnosisSummary.TechnicalConclusion?.PrimaryGroup,
                SeverityScore: analysis.DiagnosisSummary.MaxSeverityScore));
        }

        // This is the only summary contradiction treated as an Error: a None state must not list
        // any top defects.
        if (analysis.State == FaultState.None && analysis.DiagnosisSummary.TopDefects.Count > 0)
        {
            issues.Add(new DiagnosticDiagnosisSanityIssue(
                Severity: DiagnosisParameterImportIssueSeverity.Error,
                Code: "sanity.none.hasTopDefects",
                Title: "Состояние None, но есть top defects",
                Details: $"State=None, topDefects={analysis.DiagnosisSummary.TopDefects.Count}. Это противоречие aggregation summary.",
                State: analysis.State,
                QualityLevel: analysis.Quality.Level,
                DefectGroup: analysis.DiagnosisSummary.TechnicalConclusion?.PrimaryGroup,
                SeverityScore: analysis.DiagnosisSummary.MaxSeverityScore));
        }
    }

    /// <summary>
    /// Looks for a None result or a non-normal result that the per-state counters do not support.
    /// </summary>
    private static void AddIssueStateConsistency(
        DiagnosticLegacyDryRunAnalysis analysis,
        List<DiagnosticDiagnosisSanityIssue> issues)
    {
        // Any missing, unsupported or unresolved state, or any blocking issue, is enough here, so
        // None may reflect an incomplete calculation. Details reports ErrorCount while the
        // condition tests HasBlockingIssues.
        if (analysis.State == FaultState.None
            && (analysis.HasBlockingIssues || analysis.StateMissingCount > 0 || analysis.StateUnsupportedCount > 0 || analysis.StateUnresolvedCount > 0))
        {
            issues.Add(new DiagnosticDiagnosisSanityIssue(
                Severity: DiagnosisParameterImportIssueSeverity.Warning,
                Code: "sanity.none.blockingIssues",
                Title: "Состояние None при blocking/missing issues",
                Details: $"State=None, errors={analysis.ErrorCount}, missingStates={analysis.StateMissingCount}, unsupportedStates={analysis.StateUnsupportedCount}, unresolvedStates={analysis.StateUnresolvedCount}. Возможно, диагноз None означает не норму, а неполный расчет.",
                State: analysis.State,
                QualityLevel: analysis.Quality.Level,
                DefectGroup: analysis.DiagnosisSummary.TechnicalConclusion?.PrimaryGroup,
                SeverityScore: analysis.DiagnosisSummary.MaxSeverityScore));
        }

        // Requiring StateTotalCount > 0 keeps an analysis with no states at all from raising this
        // warning.
        if (analysis.StateCalculatedCount == 0
            && analysis.StateTotalCount > 0
            && analysis.State != FaultState.None)
        {
            issues.Add(new DiagnosticDiagnosisSanityIssue(
                Severity: DiagnosisParameterImportIssueSeverity.Warning,
                Code: "sanity.nonNormal.noCalculatedStates",
                Title: "Ненормальный диагноз без рассчитанных состояний",
                Details: $"State={analysis.State}, calculatedStates=0, totalStates={analysis.StateTotalCount}.",
                State: analysis.State,
                QualityLevel: analysis.Quality.Level,
                DefectGroup: analysis.DiagnosisSummary.TechnicalConclusion?.PrimaryGroup,
                SeverityScore: analysis.DiagnosisSummary.MaxSeverityScore));
        }
    }

    /// <summary>
    /// Raises a single Info when the leading defect group does not clearly outweigh the others.
    /// When TechnicalConclusion is null, the null-conditional chain gives null and the `?? []`
    /// turns it into an empty array.
    /// </summary>
    private static void AddDefectGroupConsistency(
        DiagnosticLegacyDryRunAnalysis analysis,
        List<DiagnosticDiagnosisSanityIssue> issues)
    {
        var groups = analysis.DiagnosisSummary.TechnicalConclusion?.Groups
            .Where(x => x.ContributingStateCount > 0)
            .OrderByDescending(x => x.MaxSeverityScore)
            .ToArray() ?? [];

        // Zero or one contributing group cannot be compared, so nothing is reported.
        if (groups.Length <= 1)
        {
            return;
        }

        // Groups are already sorted by score, so the first one is the top group. OrderByDescending
        // is stable, so on tied scores the one that came first in Groups wins.
        var top = groups[0];
        // A group counts as close when its score is at least 85% of the top score. For example,
        // with a top of 10, a group at 8.5 is close and one at 8.4 is not.
        var close = groups
            .Skip(1)
            .Where(x => x.MaxSeverityScore >= top.MaxSeverityScore * 0.85)
            .ToArray();

        if (close.Length == 0)
        {
            return;
        }

        // Only the first three close groups, in descending score order, are named in Details, but
        // every close group caused the issue.
        var others = string.Join(", ", close.Take(3).Select(x => $"{x.Group}:{Format(x.MaxSeverityScore)}"));

        // Unlike the other issues, this one carries the top group and its own score rather than
        // the summary's PrimaryGroup and MaxSeverityScore.
        issues.Add(new DiagnosticDiagnosisSanityIssue(
            Severity: DiagnosisParameterImportIssueSeverity.Info,
            Code: "sanity.group.closeScores",
            Title: "Несколько групп дефектов имеют близкие вклады",
            Details: $"Основная группа {top.Group}:{Format(top.MaxSeverityScore)}, близкие группы: {others}. Для реальной сверки может потребоваться экспертное сравнение дефектов.",
            State: analysis.State,
            QualityLevel: analysis.Quality.Level,
            DefectGroup: top.Group,
            SeverityScore: top.MaxSeverityScore));
    }

    /// <summary>
    /// Notes quality factors that remain even when the level is High, so they stay visible in the
    /// result.
    /// </summary>
    private static void AddQualityConsistency(
        DiagnosticLegacyDryRunAnalysis analysis,
        List<DiagnosticDiagnosisSanityIssue> issues)
    {
        if (analysis.Quality.Level == DiagnosticDiagnosisQualityLevel.High
            && analysis.Quality.Factors.Count > 0)
        {
            issues.Add(new DiagnosticDiagnosisSanityIssue(
                Severity: DiagnosisParameterImportIssueSeverity.Info,
                Code: "sanity.highQuality.hasMinorFactors",
                Title: "High quality содержит незначительные факторы качества",
                Details: $"Quality High, но есть {analysis.Quality.Factors.Count} quality-факторов. Это допустимо, но факторы стоит видеть в экспортированной сводке.",
                State: analysis.State,
                QualityLevel: analysis.Quality.Level,
                DefectGroup: analysis.DiagnosisSummary.TechnicalConclusion?.PrimaryGroup,
                SeverityScore: analysis.DiagnosisSummary.MaxSeverityScore));
        }
    }

    /// <summary>
    /// Expects issues already sorted by Build, so "top" lists the codes of the first three issues,
    /// which are the highest-sorted ones. For example, 1 error and 2 warnings give "sanity-check: 1
    /// error, 2 warning, 0 info; top: " followed by three codes joined by "; ".
    /// </summary>
    private static string BuildComment(
        int errorCount,
        int warningCount,
        int infoCount,
        IReadOnlyList<DiagnosticDiagnosisSanityIssue> issues)
    {
        if (issues.Count == 0)
        {
            return "sanity-check: противоречий и сомнительных признаков не найдено";
        }

        var top = string.Join("; ", issues.Take(3).Select(x => x.Code));
        return $"sanity-check: {errorCount} error, {warningCount} warning, {infoCount} info; top: {top}";
    }

    /// <summary>
    /// Uses G6 with the invariant culture, so 0.123456789 becomes "0.123457" and the decimal
    /// separator is always a dot. NaN and infinities become an empty string instead of "NaN" or
    /// "∞".
    /// </summary>
    private static string Format(double value)
        => double.IsFinite(value)
            ? value.ToString("G6", CultureInfo.InvariantCulture)
            : string.Empty;
}

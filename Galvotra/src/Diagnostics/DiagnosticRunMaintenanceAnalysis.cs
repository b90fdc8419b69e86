/*
 * Checks the outcome of a diagnostic run query or cleanup against the query that produced it, and
 * can render the resulting analysis as Markdown or CSV. AnalyzeQuery and AnalyzeCleanup each
 * normalize the query carried by their result and add severity-coded issues to a list. Each then
 * passes the list to Build, which sorts the issues and derives the counts and the IsSafe and
 * IsClean flags. The exporter only reads a finished analysis and shares no state with the
 * analyzer, so the only required order is building an analysis before exporting it.
 */
using System.Globalization;
using System.Text;

namespace Galvotra.Diagnostics;

public static class DiagnosticRunMaintenanceAnalyzer
{
    /// <summary>
    /// Issues about the query as a whole come first, then per-run issues. Per-run issues carry the
    /// run's id, uid and route id, so each issue points back to the run that caused it.
    /// </summary>
    public static DiagnosticRunMaintenanceAnalysis AnalyzeQuery(DiagnosticRunQueryResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // All later checks read the normalized query, including the limit printed in the limited
        // warning, not result.Query as received.
        var query = result.Query.Normalize();
        var issues = new List<DiagnosticRunMaintenanceAnalysisIssue>();

        // An empty result is only Info, so on its own it never changes IsSafe or IsClean.
        if (result.Count == 0)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Info,
                "maintenance.query.empty",
                "Запрос запусков диагностики не вернул записей.",
                "diagnosticRuns.query"));

        // This is a Warning, so it clears IsClean but leaves IsSafe true.
        if (result.IsLimited)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Warning,
                "maintenance.query.limited",
                "Количество найденных запусков достигло лимита запроса; результат может быть неполным.",
                "diagnosticRuns.query",
                Field: "Limit",
                Comment: $"limit={query.Limit}"));

        // The states and trace exclusions are reported once per query rather than once per run.
        if (!query.IncludeStates)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Info,
                "maintenance.query.statesExcluded",
                "Запрос выполнен без diagnostic states; детальная сверка состояний невозможна.",
                "diagnosticRuns.query",
                Field: "IncludeStates"));

        if (!query.IncludeCalculationTrace)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Info,
                "maintenance.query.traceExcluded",
                "Запрос выполнен без calculation trace; детальная сверка алгоритмов невозможна.",
                "diagnosticRuns.query",
                Field: "IncludeCalculationTrace"));

        foreach (var run in result.Runs)
        {
            // Each filter check runs only when that filter has a value. One run can yield several
            // Errors; for example, a wrong uid plus a date before From gives two issues for the
            // same RunId.
            if (query.Uid.HasValue && run.Uid != query.Uid.Value)
                issues.Add(new(
                    DiagnosisParameterImportIssueSeverity.Error,
                    "maintenance.query.uidMismatch",
                    "Источник вернул запуск диагностики с другим uid, чем был запрошен.",
                    "diagnosticRuns.result",
                    run.Id,
                    run.Uid,
                    run.DiagnosticRouteId,
                    nameof(run.Uid),
                    $"expected={query.Uid.Value}"));

            if (query.DiagnosticRouteId.HasValue && run.DiagnosticRouteId != query.DiagnosticRouteId.Value)
                issues.Add(new(
                    DiagnosisParameterImportIssueSeverity.Error,
                    "maintenance.query.routeMismatch",
                    "Источник вернул запуск диагностики с другим diagnosticRouteId, чем был запрошен.",
                    "diagnosticRuns.result",
                    run.Id,
                    run.Uid,
                    run.DiagnosticRouteId,
                    nameof(run.DiagnosticRouteId),
                    $"expected={query.DiagnosticRouteId.Value}"));

            // Only strict comparisons are flagged, so a run dated exactly at From or Till passes.
            // Dates in the comment use the round-trip "O" format.
            if (query.From.HasValue && run.Date < query.From.Value)
                issues.Add(new(
                    DiagnosisParameterImportIssueSeverity.Error,
                    "maintenance.query.dateBeforeFrom",
                    "Источник вернул запуск диагностики раньше нижней границы запроса.",
                    "diagnosticRuns.result",
                    run.Id,
                    run.Uid,
                    run.DiagnosticRouteId,
                    nameof(run.Date),
                    $"from={query.From.Value:O}; actual={run.Date:O}"));

            if (query.Till.HasValue && run.Date > query.Till.Value)
                issues.Add(new(
                    DiagnosisParameterImportIssueSeverity.Error,
                    "maintenance.query.dateAfterTill",
                    "Источник вернул запуск диагностики позже верхней границы запроса.",
                    "diagnosticRuns.result",
                    run.Id,
                    run.Uid,
                    run.DiagnosticRouteId,
                    nameof(run.Date),
                    $"till={query.Till.Value:O}; actual={run.Date:O}"));

            // This check runs only when states were requested. Otherwise every run with a non-None state
            // would be flagged, and that gap is already reported once as statesExcluded. A null
            // States is treated the same as an empty list.
            if (run.State != FaultState.None &&
                (run.States?.Count ?? 0) == 0 &&
                query.IncludeStates)
                issues.Add(new(
                    DiagnosisParameterImportIssueSeverity.Warning,
                    "maintenance.query.stateWithoutDetails",
                    "Запуск имеет ненормальное итоговое состояние, но не содержит детальных diagnostic states.",
                    "diagnosticRuns.result",
                    run.Id,
                    run.Uid,
                    run.DiagnosticRouteId,
                    nameof(run.States),
                    $"state={run.State}"));

            // This mirrors the states check: it applies only when the trace was requested, and it
            // adds one Info per run whose trace is null.
            if (query.IncludeCalculationTrace && run.CalculationTrace == null)
                issues.Add(new(
                    DiagnosisParameterImportIssueSeverity.Info,
                    "maintenance.query.traceMissing",
                    "Запуск не содержит calculation trace. Это допустимо для старых записей, но ограничивает диагностику.",
                    "diagnosticRuns.result",
                    run.Id,
                    run.Uid,
                    run.DiagnosticRouteId,
                    nameof(run.CalculationTrace)));
        }

        // Cleanup-only totals are fixed at zero and dryRun at false, so query and cleanup analyses
        // share one shape.
        return Build(
            operation: "query",
            queryCount: result.Count,
            isLimited: result.IsLimited,
            dryRun: false,
            matchedTotal: 0,
            deletedTotal: 0,
            issues: issues);
    }

    /// <summary>
    /// Checks how narrow the cleanup request was, then checks whether the returned totals are
    /// consistent with each other and with DryRun.
    /// </summary>
    public static DiagnosticRunMaintenanceAnalysis AnalyzeCleanup(DiagnosticRunCleanupResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var query = result.Query.Normalize();
        var issues = new List<DiagnosticRunMaintenanceAnalysisIssue>();

        // The issue points at the OlderThan field whichever boundary is missing, because the
        // message names both olderThan and till.
        if (!query.HasTimeBoundary)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Error,
                "maintenance.cleanup.noTimeBoundary",
                "Cleanup-запрос не содержит временной границы. Для безопасной очистки нужен olderThan или till.",
                "diagnosticRuns.cleanup",
                Field: nameof(DiagnosticRunCleanupQuery.OlderThan)));

        // Only a query with neither uid nor route id is warned about; either one alone is enough
        // to avoid this warning.
        if (!query.Uid.HasValue && !query.DiagnosticRouteId.HasValue)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Warning,
                "maintenance.cleanup.broadScope",
                "Cleanup-запрос не ограничен uid или diagnosticRouteId; проверьте, что такая широкая очистка ожидаема.",
                "diagnosticRuns.cleanup"));

        // The threshold is inclusive: a limit of 100000 triggers the warning, 99999 does not.
        if (query.Limit >= 100000)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Warning,
                "maintenance.cleanup.maxLimit",
                "Cleanup-запрос использует максимальный limit; для первого прогона безопаснее dry-run с меньшим limit.",
                "diagnosticRuns.cleanup",
                Field: nameof(DiagnosticRunCleanupQuery.Limit),
                Comment: $"limit={query.Limit}"));

        // The delete checks split on DryRun. In a dry run only this check can fire. In a real run
        // deletedMoreThanMatched and noDeletes exclude each other, because noDeletes needs deleted
        // to be 0 while matched is above 0.
        if (result.DryRun && result.DeletedTotal > 0)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Error,
                "maintenance.cleanup.dryRunDeleted",
                "Cleanup вернул удаленные строки в режиме dry-run. Это нарушение контракта источника данных.",
                "diagnosticRuns.cleanup",
                Field: nameof(result.DeletedTotal),
                Comment: $"deleted={result.DeletedTotal}"));

        if (!result.DryRun && result.DeletedTotal > result.MatchedTotal)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Error,
                "maintenance.cleanup.deletedMoreThanMatched",
                "Cleanup удалил больше строк, чем было найдено. Проверьте контракт источника данных.",
                "diagnosticRuns.cleanup",
                Field: nameof(result.DeletedTotal),
                Comment: $"matched={result.MatchedTotal}; deleted={result.DeletedTotal}"));

        if (!result.DryRun && result.MatchedTotal > 0 && result.DeletedTotal == 0)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Warning,
                "maintenance.cleanup.noDeletes",
                "Cleanup нашел строки, но не удалил их. Это может быть штатно только при внешнем ограничении прав/режима.",
                "diagnosticRuns.cleanup"));

        // This runs regardless of DryRun. A real run with matched 0 and deleted 3 therefore
        // reports both deletedMoreThanMatched and noMatches.
        if (result.MatchedTotal == 0)
            issues.Add(new(
                DiagnosisParameterImportIssueSeverity.Info,
                "maintenance.cleanup.noMatches",
                "Cleanup-запрос не нашел строк для удаления.",
                "diagnosticRuns.cleanup"));

        // Query-only values are fixed at zero and false here.
        return Build(
            operation: "cleanup",
            queryCount: 0,
            isLimited: false,
            dryRun: result.DryRun,
            matchedTotal: result.MatchedTotal,
            deletedTotal: result.DeletedTotal,
            issues: issues);
    }

    /// <summary>
    /// Sorts the issues into a stable order for export and computes the summary flags from them.
    /// </summary>
    private static DiagnosticRunMaintenanceAnalysis Build(
        string operation,
        int queryCount,
        bool isLimited,
        bool dryRun,
        long matchedTotal,
        long deletedTotal,
        List<DiagnosticRunMaintenanceAnalysisIssue> issues)
    {
        // Issues are ordered by descending severity enum value, then by code compared ordinally,
        // then by RunId with null placed last via long.MaxValue. LINQ ordering is stable, so
        // issues tied on all three keys keep the order in which they were added.
        var normalized = issues
            .OrderByDescending(x => x.Severity)
            .ThenBy(x => x.Code, StringComparer.Ordinal)
            .ThenBy(x => x.RunId ?? long.MaxValue)
            .ToArray();

        // The counts are taken from the sorted array, so they always describe exactly the issues
        // that are returned.
        var errorCount = normalized.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);
        var warningCount = normalized.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning);
        var infoCount = normalized.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Info);

        // IsSafe needs only zero errors, while IsClean also needs zero warnings. Info issues never
        // affect either flag.
        return new(
            operation,
            IsSafe: errorCount == 0,
            IsClean: errorCount == 0 && warningCount == 0,
            ErrorCount: errorCount,
            WarningCount: warningCount,
            InfoCount: infoCount,
            QueryCount: queryCount,
            IsLimited: isLimited,
            DryRun: dryRun,
            MatchedTotal: matchedTotal,
            DeletedTotal: deletedTotal,
            Issues: normalized);
    }
}

public static class DiagnosticRunMaintenanceAnalysisExporter
{
    /// <summary>
    /// Writes a fixed summary list, then either a "No issues." line or a table with one row per
    /// issue in the order Build sorted them.
    /// </summary>
    public static string ToMarkdown(DiagnosticRunMaintenanceAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        var sb = new StringBuilder();
        sb.AppendLine("# Diagnostic run maintenance analysis");
        sb.AppendLine();
        sb.AppendLine("## Summary");
        sb.AppendLine();
        sb.AppendLine($"- Operation: **{analysis.Operation}**");
        sb.AppendLine($"- Safe: {analysis.IsSafe}");
        sb.AppendLine($"- Clean: {analysis.IsClean}");
        sb.AppendLine($"- Query count: {analysis.QueryCount}");
        sb.AppendLine($"- Limited: {analysis.IsLimited}");
        sb.AppendLine($"- Dry run: {analysis.DryRun}");
        sb.AppendLine($"- Matched total: {analysis.MatchedTotal}");
        sb.AppendLine($"- Deleted total: {analysis.DeletedTotal}");
        sb.AppendLine($"- Issues: {analysis.Issues.Count}; errors={analysis.ErrorCount}; warnings={analysis.WarningCount}; info={analysis.InfoCount}");
        sb.AppendLine();
        sb.AppendLine("## Issues");
        sb.AppendLine();

        // This returns early, so an empty analysis has no table header at all.
        if (analysis.Issues.Count == 0)
        {
            sb.AppendLine("No issues.");
            return sb.ToString();
        }

        // The ---: markers right-align the numeric columns: row number, RunId, Uid and RouteId.
        sb.AppendLine("| # | Severity | Code | Source | RunId | Uid | RouteId | Field | Message | Comment |");
        sb.AppendLine("|---:|---|---|---|---:|---:|---:|---|---|---|");

        // Rows are numbered from 1 in the sorted order. The Severity enum name is written
        // unescaped, while text fields go through EscapeMarkdownCell.
        var i = 1;
        foreach (var issue in analysis.Issues)
            sb.AppendLine(
                $"| {i++} " +
                $"| {issue.Severity} " +
                $"| {EscapeMarkdownCell(issue.Code)} " +
                $"| {EscapeMarkdownCell(issue.Source)} " +
                $"| {FormatNullableLong(issue.RunId)} " +
                $"| {FormatNullableInt(issue.Uid)} " +
                $"| {FormatNullableInt(issue.DiagnosticRouteId)} " +
                $"| {EscapeMarkdownCell(issue.Field)} " +
                $"| {EscapeMarkdownCell(issue.Message)} " +
                $"| {EscapeMarkdownCell(issue.Comment)} |");

        return sb.ToString();
    }

    /// <summary>
    /// Produces eleven columns: a header row, one summary row, then one row per issue. The
    /// recordType column tells summary and issue rows apart.
    /// </summary>
    public static string ToCsv(DiagnosticRunMaintenanceAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        var sb = new StringBuilder();
        AppendCsvRow(sb,
            "recordType",
            "operation",
            "severity",
            "code",
            "source",
            "runId",
            "uid",
            "diagnosticRouteId",
            "field",
            "message",
            "comment");

        // The summary row leaves the severity and id columns empty and packs the totals into the
        // message and comment columns. IsLimited and DryRun appear only in the Markdown output.
        AppendCsvRow(sb,
            "summary",
            analysis.Operation,
            "",
            "maintenance.summary",
            "diagnosticRuns.maintenance",
            "",
            "",
            "",
            "",
            $"safe={analysis.IsSafe}; clean={analysis.IsClean}; queryCount={analysis.QueryCount}; matched={analysis.MatchedTotal}; deleted={analysis.DeletedTotal}",
            $"errors={analysis.ErrorCount}; warnings={analysis.WarningCount}; info={analysis.InfoCount}");

        foreach (var issue in analysis.Issues)
            AppendCsvRow(sb,
                "issue",
                analysis.Operation,
                issue.Severity.ToString(),
                issue.Code,
                issue.Source,
                FormatNullableLong(issue.RunId),
                FormatNullableInt(issue.Uid),
                FormatNullableInt(issue.DiagnosticRouteId),
                issue.Field ?? "",
                issue.Message,
                issue.Comment ?? "");

        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps digits and sign independent of the current culture, and a null value
    /// becomes an empty cell.
    /// </summary>
    private static string FormatNullableInt(int? value)
        => value?.ToString(CultureInfo.InvariantCulture) ?? "";

    private static string FormatNullableLong(long? value)
        => value?.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Escaping the pipe keeps text from splitting a table cell. Both CR and LF become spaces so a
    /// row stays on one line; for example, "a\r\nb" becomes "a  b" with two spaces.
    /// </summary>
    private static string EscapeMarkdownCell(string? value)
        => string.IsNullOrEmpty(value)
            ? ""
            : value
                .Replace("|", "\\|", StringComparison.Ordinal)
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal);

    /// <summary>
    /// Null values are written as empty fields and fields are joined with commas. AppendLine ends
    /// the row with the environment newline.
    /// </summary>
    private static void AppendCsvRow(StringBuilder sb, params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            if (i > 0)
                sb.Append(',');

            sb.Append(EscapeCsv(values[i] ?? ""));
        }

        sb.AppendLine();
    }

    /// <summary>
    /// A field is quoted only if it contains a comma, a double quote, CR or LF, and embedded quotes
    /// are doubled inside the quotes. For example, say "x" is written as "say ""x""" with outer
    /// quotes added; leading or trailing spaces alone do not trigger quoting.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        var needsQuotes = value.IndexOfAny([',', '"', '\r', '\n']) >= 0;
        if (!needsQuotes)
            return value;

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}

/*
 * Turns the outcome of a two-step NATS smoke test into a result with graded issues and renders
 * that result as Markdown or CSV. The first step is a queryDiagnosticRuns call; the second is a
 * cleanupDiagnosticRuns call that is expected to run in dry-run mode. Analyze takes the raw
 * responses and error strings, normalizes both queries, and runs the maintenance analyzer on each
 * response that exists. It gathers the issues into a sorted list, and the result class derives
 * success and per-severity counts from that list. BuildFailureIssue reuses the readiness builder's
 * error classification to tell an unregistered hub method apart from other failures. The exporter
 * only reads the finished result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Galvotra.Diagnostics;

/// <summary>
/// Immutable outcome of one smoke run; a null issues list is stored as empty.
/// </summary>
public sealed class DiagnosticNatsSmokeTestResult
{
    public DiagnosticNatsSmokeTestResult(
        DateTimeOffset startedAt,
        DateTimeOffset finishedAt,
        DiagnosticRunQuery query,
        DiagnosticRunQueryResult? queryResult,
        DiagnosticRunMaintenanceAnalysis? queryAnalysis,
        string? queryError,
        DiagnosticRunCleanupQuery cleanupQuery,
        DiagnosticRunCleanupResult? cleanupResult,
        DiagnosticRunMaintenanceAnalysis? cleanupAnalysis,
        string? cleanupError,
        IReadOnlyList<DiagnosticNatsSmokeTestIssue> issues)
    {
        StartedAt = startedAt;
        FinishedAt = finishedAt;
        Query = query;
        QueryResult = queryResult;
        QueryAnalysis = queryAnalysis;
        QueryError = queryError;
        CleanupQuery = cleanupQuery;
        CleanupResult = cleanupResult;
        CleanupAnalysis = cleanupAnalysis;
        CleanupError = cleanupError;
        Issues = issues ?? Array.Empty<DiagnosticNatsSmokeTestIssue>();
    }

    public DateTimeOffset StartedAt { get; }

    public DateTimeOffset FinishedAt { get; }

    public TimeSpan Duration => FinishedAt - StartedAt;

    public DiagnosticRunQuery Query { get; }

    public DiagnosticRunQueryResult? QueryResult { get; }

    public DiagnosticRunMaintenanceAnalysis? QueryAnalysis { get; }

    public string? QueryError { get; }

    public DiagnosticRunCleanupQuery CleanupQuery { get; }

    public DiagnosticRunCleanupResult? CleanupResult { get; }

    public DiagnosticRunMaintenanceAnalysis? CleanupAnalysis { get; }

    public string? CleanupError { get; }

    public IReadOnlyList<DiagnosticNatsSmokeTestIssue> Issues { get; }

    /// <summary>
    /// Success requires both a response and a blank error, so a response that arrives with error
    /// text still counts as a failure.
    /// </summary>
    public bool QuerySucceeded => QueryResult is not null && string.IsNullOrWhiteSpace(QueryError);

    /// <summary>
    /// Also requires the server to report DryRun=true, so a cleanup that really deleted rows fails
    /// the smoke test even without an error.
    /// </summary>
    public bool CleanupDryRunSucceeded => CleanupResult is not null && string.IsNullOrWhiteSpace(CleanupError) && CleanupResult.DryRun;

    public int ErrorCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);

    public int WarningCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning);

    public int InfoCount => Issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Info);

    /// <summary>
    /// Warnings do not block success; only issues with Error severity do.
    /// </summary>
    public bool IsSuccess => QuerySucceeded && CleanupDryRunSucceeded && ErrorCount == 0;

    public override string ToString()
        => $"NATS diagnostic smoke: query={(QuerySucceeded ? "OK" : "FAIL")}, cleanupDryRun={(CleanupDryRunSucceeded ? "OK" : "FAIL")}, issues={Issues.Count}";
}

public sealed class DiagnosticNatsSmokeTestIssue
{
    /// <summary>
    /// Null code, message or stage are stored as empty strings, while Details may stay null.
    /// </summary>
    public DiagnosticNatsSmokeTestIssue(
        DiagnosisParameterImportIssueSeverity severity,
        string code,
        string message,
        string stage,
        string? details = null)
    {
        Severity = severity;
        Code = code ?? string.Empty;
        Message = message ?? string.Empty;
        Stage = stage ?? string.Empty;
        Details = details;
    }

    public DiagnosisParameterImportIssueSeverity Severity { get; }

    public string Code { get; }

    public string Message { get; }

    public string Stage { get; }

    public string? Details { get; }
}

public static class DiagnosticNatsSmokeTestAnalyzer
{
    /// <summary>
    /// The normalized queries, not the ones passed in, are stored in the result. An analysis is set
    /// only for a step whose response is present.
    /// </summary>
    public static DiagnosticNatsSmokeTestResult Analyze(
        DateTimeOffset startedAt,
        DateTimeOffset finishedAt,
        DiagnosticRunQuery query,
        DiagnosticRunQueryResult? queryResult,
        string? queryError,
        DiagnosticRunCleanupQuery cleanupQuery,
        DiagnosticRunCleanupResult? cleanupResult,
        string? cleanupError)
    {
        query = query.Normalize();
        cleanupQuery = cleanupQuery.Normalize();

        var issues = new List<DiagnosticNatsSmokeTestIssue>();

        DiagnosticRunMaintenanceAnalysis? queryAnalysis = null;
        DiagnosticRunMaintenanceAnalysis? cleanupAnalysis = null;

        // A missing query response produces a single Error issue, with queryError kept as its
        // details, and no analysis.
        if (queryResult is null)
        {
            issues.Add(BuildFailureIssue(
                "queryDiagnosticRuns",
                "smoke.query.failed",
                "NATS queryDiagnosticRuns не вернул результат.",
                queryError));
        }
        else
        {
            // Info issues from the analyzer are dropped and only warnings and errors are copied,
            // with the analyzer's Comment as Details. The one Info line added here summarizes the
            // run count and the limit flag.
            queryAnalysis = DiagnosticRunMaintenanceAnalyzer.AnalyzeQuery(queryResult);
            issues.Add(new DiagnosticNatsSmokeTestIssue(
                DiagnosisParameterImportIssueSeverity.Info,
                "smoke.query.ok",
                $"queryDiagnosticRuns ответил: runs={queryResult.Count}, limited={queryResult.IsLimited}.",
                stage: "queryDiagnosticRuns"));

            foreach (var issue in queryAnalysis.Issues.Where(x => x.Severity != DiagnosisParameterImportIssueSeverity.Info))
            {
                issues.Add(new DiagnosticNatsSmokeTestIssue(
                    issue.Severity,
                    issue.Code,
                    issue.Message,
                    stage: "queryDiagnosticRuns",
                    details: issue.Comment));
            }
        }

        // A missing cleanup response counts as Info when the error marks cleanup as skipped.
        // Because the failed query has already added its own Error, the skipped cleanup does not
        // add a second one. Any other missing response is an Error.
        if (cleanupResult is null)
        {
            if (IsCleanupSkipped(cleanupError))
            {
                issues.Add(new DiagnosticNatsSmokeTestIssue(
                    DiagnosisParameterImportIssueSeverity.Info,
                    "smoke.cleanup.skipped",
                    "cleanupDiagnosticRuns не вызывался, потому что queryDiagnosticRuns не прошёл.",
                    stage: "cleanupDiagnosticRuns",
                    cleanupError));
            }
            else
            {
                issues.Add(BuildFailureIssue(
                    "cleanupDiagnosticRuns",
                    "smoke.cleanup.failed",
                    "NATS cleanupDiagnosticRuns --dry-run не вернул результат.",
                    cleanupError));
            }
        }
        else
        {
            cleanupAnalysis = DiagnosticRunMaintenanceAnalyzer.AnalyzeCleanup(cleanupResult);

            // Severity follows DryRun. A non-dry-run response becomes an Error with the code
            // smoke.cleanup.notDryRun, which makes IsSuccess false.
            issues.Add(new DiagnosticNatsSmokeTestIssue(
                cleanupResult.DryRun
                    ? DiagnosisParameterImportIssueSeverity.Info
                    : DiagnosisParameterImportIssueSeverity.Error,
                cleanupResult.DryRun ? "smoke.cleanup.dryRunOk" : "smoke.cleanup.notDryRun",
                cleanupResult.DryRun
                    ? $"cleanupDiagnosticRuns dry-run ответил: matched={cleanupResult.MatchedTotal}, deleted={cleanupResult.DeletedTotal}."
                    : "cleanupDiagnosticRuns был выполнен не в dry-run режиме.",
                stage: "cleanupDiagnosticRuns"));

            foreach (var issue in cleanupAnalysis.Issues.Where(x => x.Severity != DiagnosisParameterImportIssueSeverity.Info))
            {
                issues.Add(new DiagnosticNatsSmokeTestIssue(
                    issue.Severity,
                    issue.Code,
                    issue.Message,
                    stage: "cleanupDiagnosticRuns",
                    details: issue.Comment));
            }
        }

        // Issues are ordered by descending severity enum value, then by stage and code using
        // ordinal comparison. Within one severity, "cleanupDiagnosticRuns" sorts before
        // "queryDiagnosticRuns" because 'c' < 'q'.
        return new DiagnosticNatsSmokeTestResult(
            startedAt: startedAt,
            finishedAt: finishedAt,
            query: query,
            queryResult: queryResult,
            queryAnalysis: queryAnalysis,
            queryError: queryError,
            cleanupQuery: cleanupQuery,
            cleanupResult: cleanupResult,
            cleanupAnalysis: cleanupAnalysis,
            cleanupError: cleanupError,
            issues: issues
                .OrderByDescending(x => x.Severity)
                .ThenBy(x => x.Stage, StringComparer.Ordinal)
                .ThenBy(x => x.Code, StringComparer.Ordinal)
                .ToArray());
    }

    /// <summary>
    /// Requires both the marker word and the text queryDiagnosticRuns to appear; null or blank
    /// input returns false.
    /// </summary>
    private static bool IsCleanupSkipped(string? error)
    {
        return !string.IsNullOrWhiteSpace(error) &&
               error.Contains("пропущен", StringComparison.OrdinalIgnoreCase) &&
               error.Contains("queryDiagnosticRuns", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Always returns an Error. When the error text matches IsApiMethodUnavailable, the code
    /// smoke.apiMethodUnavailable and a message naming the stage replace the fallback code and
    /// message. The raw error is kept as Details in both cases.
    /// </summary>
    private static DiagnosticNatsSmokeTestIssue BuildFailureIssue(
        string stage,
        string fallbackCode,
        string fallbackMessage,
        string? error)
    {
        if (DiagnosticLiveNatsReadinessBuilder.IsApiMethodUnavailable(error))
        {
            return new DiagnosticNatsSmokeTestIssue(
                DiagnosisParameterImportIssueSeverity.Error,
                "smoke.apiMethodUnavailable",
                $"API-сервер ответил, но прямой hub-метод {stage} не был вызван или не доступен на стороне API.",
                stage,
                error);
        }

        return new DiagnosticNatsSmokeTestIssue(
            DiagnosisParameterImportIssueSeverity.Error,
            fallbackCode,
            fallbackMessage,
            stage,
            error);
    }
}

public static class DiagnosticNatsSmokeTestExporter
{
    /// <summary>
    /// Renders a summary, then the query section, the cleanup section and an issues table; a null
    /// result throws. Filters that are not set print "*". The counts for runs, matched and deleted
    /// show 0 when the response is missing, and an Error line appears only when the error text is
    /// not blank.
    /// </summary>
    public static string ToMarkdown(DiagnosticNatsSmokeTestResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var sb = new StringBuilder();
        sb.AppendLine("# NATS diagnostic smoke-test");
        sb.AppendLine();
        sb.AppendLine($"- Success: `{result.IsSuccess}`");
        sb.AppendLine($"- Started: `{result.StartedAt:O}`");
        sb.AppendLine($"- Finished: `{result.FinishedAt:O}`");
        sb.AppendLine($"- Query: `{(result.QuerySucceeded ? "OK" : "FAIL")}`");
        sb.AppendLine($"- Cleanup dry-run: `{(result.CleanupDryRunSucceeded ? "OK" : "FAIL")}`");
        sb.AppendLine($"- Issues: `{result.ErrorCount}` errors, `{result.WarningCount}` warnings, `{result.InfoCount}` info");
        sb.AppendLine();

        sb.AppendLine("## Query");
        sb.AppendLine($"- Uid: `{Format(result.Query.Uid)}`");
        sb.AppendLine($"- Route: `{Format(result.Query.DiagnosticRouteId)}`");
        sb.AppendLine($"- From: `{Format(result.Query.From)}`");
        sb.AppendLine($"- Till: `{Format(result.Query.Till)}`");
        sb.AppendLine($"- Limit: `{result.Query.Limit}`");
        sb.AppendLine($"- Runs: `{result.QueryResult?.Count ?? 0}`");
        if (!string.IsNullOrWhiteSpace(result.QueryError))
            sb.AppendLine($"- Error: `{Escape(result.QueryError)}`");

        sb.AppendLine();
        sb.AppendLine("## Cleanup dry-run");
        sb.AppendLine($"- Uid: `{Format(result.CleanupQuery.Uid)}`");
        sb.AppendLine($"- Route: `{Format(result.CleanupQuery.DiagnosticRouteId)}`");
        sb.AppendLine($"- OlderThan: `{Format(result.CleanupQuery.OlderThan)}`");
        sb.AppendLine($"- Till: `{Format(result.CleanupQuery.Till)}`");
        sb.AppendLine($"- Limit: `{result.CleanupQuery.Limit}`");
        sb.AppendLine($"- DryRun: `{result.CleanupQuery.DryRun}`");
        sb.AppendLine($"- Matched: `{result.CleanupResult?.MatchedTotal ?? 0}`");
        sb.AppendLine($"- Deleted: `{result.CleanupResult?.DeletedTotal ?? 0}`");
        if (!string.IsNullOrWhiteSpace(result.CleanupError))
            sb.AppendLine($"- Error: `{Escape(result.CleanupError)}`");

        sb.AppendLine();
        sb.AppendLine("## Issues");
        sb.AppendLine();
        sb.AppendLine("| Severity | Stage | Code | Message | Details |");
        sb.AppendLine("|---|---|---|---|---|");

        foreach (var issue in result.Issues)
        {
            // Escape turns a null Details into an empty cell and escapes pipes so the table
            // columns stay aligned.
            sb.AppendLine($"| {issue.Severity} | {Escape(issue.Stage)} | {Escape(issue.Code)} | {Escape(issue.Message)} | {Escape(issue.Details)} |");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes only the issues, one row each, under a six-column header; the first column is always
    /// the literal "issue".
    /// </summary>
    public static string ToCsv(DiagnosticNatsSmokeTestResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var sb = new StringBuilder();
        sb.AppendLine("recordType,severity,stage,code,message,details");

        foreach (var issue in result.Issues)
        {
            sb.Append("issue,");
            AppendCsv(sb, issue.Severity.ToString());
            sb.Append(',');
            AppendCsv(sb, issue.Stage);
            sb.Append(',');
            AppendCsv(sb, issue.Code);
            sb.Append(',');
            AppendCsv(sb, issue.Message);
            sb.Append(',');
            AppendCsv(sb, issue.Details);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Null prints "*". Dates use the round-trip "O" format with the invariant culture, so the
    /// output does not vary with the machine's locale.
    /// </summary>
    private static string Format(int? value) => value?.ToString() ?? "*";

    private static string Format(DateTimeOffset? value) => value?.ToString("O", CultureInfo.InvariantCulture) ?? "*";

    private static string Escape(string? value) => (value ?? string.Empty).Replace("|", "\\|");

    /// <summary>
    /// Quotes a field only when it contains a comma, a double quote, CR or LF, and doubles any
    /// inner quotes. For example, a,b becomes "a,b" and say "x" becomes "say ""x""". Null is
    /// written as an empty field.
    /// </summary>
    private static void AppendCsv(StringBuilder sb, string? value)
    {
        value ??= string.Empty;

        if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        {
            sb.Append(value);
            return;
        }

        sb.Append('"');
        sb.Append(value.Replace("\"", "\"\""));
        sb.Append('"');
    }
}

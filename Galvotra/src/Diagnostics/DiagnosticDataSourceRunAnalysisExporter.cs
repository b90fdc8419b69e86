/*
 * Builds two text reports from one run analysis: a Markdown document with a summary list and an
 * issue table, and a CSV with one header row, one summary row and one row per issue. Both
 * exporters read the same analysis object and return a string without writing anywhere. Markdown
 * cells pass through EscapeMarkdownCell, and every CSV field goes through AppendCsvRow and
 * EscapeCsv. Nullable ids become empty text in both formats.
 */
using System;
using System.Globalization;
using System.Text;

namespace Galvotra.Diagnostics
{
    public static class DiagnosticDataSourceRunAnalysisExporter
    {
        /// <summary>
        /// A field containing any of these characters must be quoted, or it would split a CSV field
        /// or row.
        /// </summary>
        private static readonly char[] CsvEscapeChars = { ',', '"', '\r', '\n' };

        public static string ToMarkdown(DiagnosticDataSourceRunAnalysis analysis)
        {
            ArgumentNullException.ThrowIfNull(analysis);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# ДИЭС: анализ результата диагностирования по данным источника");
            sb.AppendLine();
            sb.AppendLine("## Summary");
            sb.AppendLine();
            sb.AppendLine($"- Route: #{analysis.DiagnosticRouteId}; uid={analysis.Uid}");
            sb.AppendLine($"- State: **{analysis.State}**");
            sb.AppendLine($"- Stored: {analysis.Stored}");
            sb.AppendLine($"- Route items: diagnostic={analysis.RouteItemCount}; measure={analysis.MeasureRouteItemCount}");
            sb.AppendLine($"- Parameters: {analysis.ParameterEnabledCount}/{analysis.ParameterTotalCount} enabled");
            sb.AppendLine($"- Inputs: {analysis.InputReadyCount}/{analysis.InputTotalCount} ready; missing={analysis.InputMissingCount}; manual={analysis.InputManualCount}; unsupported={analysis.InputUnsupportedCount}; unresolved={analysis.InputUnresolvedCount}");
            sb.AppendLine($"- States: {analysis.StateCalculatedCount}/{analysis.StateTotalCount} calculated; missing={analysis.StateMissingCount}; manual={analysis.StateManualCount}; unsupported={analysis.StateUnsupportedCount}; unresolved={analysis.StateUnresolvedCount}");
            sb.AppendLine($"- Algorithms: fallback={analysis.AlgorithmFallbackCount}; unsupported={analysis.AlgorithmUnsupportedCount}");
            sb.AppendLine($"- Issues: {analysis.Issues.Count}; errors={analysis.ErrorCount}; warnings={analysis.WarningCount}; info={analysis.InfoCount}");
            sb.AppendLine();
            sb.AppendLine("## Issues");
            sb.AppendLine();

            // With no issues the method returns here, so no table header is written, only the
            // placeholder line.
            if (analysis.Issues.Count == 0)
            {
                sb.AppendLine("No issues.");
                return sb.ToString();
            }

            sb.AppendLine("| # | Severity | Code | Source | ParameterId | RouteItemId | Field | Message | Comment |");
            sb.AppendLine("|---:|---|---|---|---:|---:|---|---|---|");

            // Issue rows are numbered from 1 in list order, and index is post-incremented inside
            // the row text.
            int index = 1;
            foreach (DiagnosticDataSourceRunAnalysisIssue issue in analysis.Issues)
            {
                // Severity is an enum value and is written unescaped; the text columns are
                // escaped, so null becomes an empty cell.
                sb.AppendLine(
                    $"| {index++} | {issue.Severity} | {EscapeMarkdownCell(issue.Code)} | {EscapeMarkdownCell(issue.Source)} | {FormatNullableInt(issue.DiagnosisParameterId)} | {FormatNullableInt(issue.RouteItemId)} | {EscapeMarkdownCell(issue.Field)} | {EscapeMarkdownCell(issue.Message)} | {EscapeMarkdownCell(issue.Comment)} |");
            }

            return sb.ToString();
        }

        public static string ToCsv(DiagnosticDataSourceRunAnalysis analysis)
        {
            ArgumentNullException.ThrowIfNull(analysis);

            StringBuilder sb = new StringBuilder();

            // The header sets the twelve-column order, and every later row passes values in that
            // same order.
            AppendCsvRow(sb,
                "recordType",
                "severity",
                "code",
                "source",
                "state",
                "diagnosisParameterId",
                "diagnosisParameterName",
                "routeItemId",
                "tagAddr",
                "field",
                "message",
                "comment");

            // The summary row leaves the per-issue columns empty and packs the counts into message
            // and comment, e.g. "inputs 3/5; states 2/4".
            AppendCsvRow(sb,
                "summary",
                "",
                "datasource.summary",
                "dataSource.analysis",
                analysis.State.ToString(),
                "",
                "",
                "",
                "",
                "",
                $"inputs {analysis.InputReadyCount}/{analysis.InputTotalCount}; states {analysis.StateCalculatedCount}/{analysis.StateTotalCount}",
                $"stored={analysis.Stored}; parameters={analysis.ParameterEnabledCount}/{analysis.ParameterTotalCount}");

            // Each issue row repeats the analysis-wide State, and null optional fields become
            // empty strings before quoting.
            foreach (DiagnosticDataSourceRunAnalysisIssue issue in analysis.Issues)
            {
                AppendCsvRow(sb,
                    "issue",
                    issue.Severity.ToString(),
                    issue.Code,
                    issue.Source,
                    analysis.State.ToString(),
                    FormatNullableInt(issue.DiagnosisParameterId),
                    issue.DiagnosisParameterName ?? "",
                    FormatNullableInt(issue.RouteItemId),
                    issue.TagAddr ?? "",
                    issue.Field ?? "",
                    issue.Message,
                    issue.Comment ?? "");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Invariant culture keeps ids the same whatever the current culture is, and null gives an
        /// empty cell.
        /// </summary>
        private static string FormatNullableInt(int? value)
        {
            return value?.ToString(CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// A pipe is escaped so it does not start a new column. CR and LF each become a space, so
        /// "a\r\nb" becomes "a  b" with two spaces and the table row stays on one line.
        /// </summary>
        private static string EscapeMarkdownCell(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            return value
                .Replace("|", "\\|", StringComparison.Ordinal)
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Fields are joined with commas, and a null field is written as empty. The row ends with
        /// AppendLine, which uses the platform newline.
        /// </summary>
        private static void AppendCsvRow(StringBuilder sb, params string[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                sb.Append(EscapeCsv(values[i] ?? ""));
            }

            sb.AppendLine();
        }

        /// <summary>
        /// A field without comma, quote, CR or LF is returned unchanged. Otherwise it is wrapped in
        /// quotes with inner quotes doubled, so a"b,c becomes "a""b,c".
        /// </summary>
        private static string EscapeCsv(string value)
        {
            if (value.IndexOfAny(CsvEscapeChars) < 0)
            {
                return value;
            }

            return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }
    }
}

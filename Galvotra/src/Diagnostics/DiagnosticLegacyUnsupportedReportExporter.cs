/*
 * Turns an already aggregated unsupported-legacy report into Markdown or CSV text, each built in
 * one StringBuilder pass over report.Items in their existing order. Markdown writes summary
 * counts, then one table row per item, with cells flattened by EscapeMarkdownCell. CSV writes a
 * fixed header, then one row per item through AppendCsvRow and EscapeCsv. In both formats, null
 * ids become empty cells, and numbers use the invariant culture so output does not depend on the
 * machine's locale.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

/// <summary>
/// Exports an aggregated unsupported legacy report to operator-friendly report formats.
/// </summary>
/// <remarks>
/// This exporter intentionally reuses the already aggregated
/// <see cref="DiagnosticLegacyUnsupportedReport"/> model.
/// </remarks>
public static class DiagnosticLegacyUnsupportedReportExporter
{
    /// <summary>
    /// Exports unsupported legacy diagnostics to Markdown.
    /// </summary>
    public static string ToMarkdown(DiagnosticLegacyUnsupportedReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var sb = new System.Text.StringBuilder();

        sb.AppendLine("# Unsupported legacy DIES constructs");
        sb.AppendLine();

        sb.AppendLine("## Summary");
        sb.AppendLine();
        sb.AppendLine($"- Items: {report.TotalCount}");
        sb.AppendLine($"- Errors: {report.ErrorCount}");
        sb.AppendLine($"- Warnings: {report.WarningCount}");
        sb.AppendLine($"- Info: {report.InfoCount}");
        sb.AppendLine($"- Clean: {(report.IsClean ? "yes" : "no")}");
        sb.AppendLine();

        sb.AppendLine("## Items");
        sb.AppendLine();

        // With no items, the summary is still written and the table is replaced by a sentence, so
        // the output never has a header-only table.
        if (report.Items.Count == 0)
        {
            sb.AppendLine("No unsupported legacy constructs found.");
            return sb.ToString();
        }

        sb.AppendLine(
            "| # | Severity | Code | Source | Count | ParameterId | RouteItemId | Field | Name | Message | Expression / comment |");

        // The ---: markers right-align the numeric columns: #, Count, ParameterId and RouteItemId.
        sb.AppendLine(
            "|---:|---|---|---|---:|---:|---:|---|---|---|---|");

        var index = 1;

        foreach (var item in report.Items)
        {
            // Each row must give eleven cells in header order. The last cell falls back to Comment
            // only when Expression is null, so an empty Expression prints a blank cell. Severity
            // goes in unescaped.
            sb.AppendLine(
                $"| {index++} | " +
                $"{item.Severity} | " +
                $"{EscapeMarkdownCell(item.Code)} | " +
                $"{EscapeMarkdownCell(item.Source)} | " +
                $"{item.OccurrenceCount} | " +
                $"{FormatNullableInt(item.DiagnosisParameterId)} | " +
                $"{FormatNullableInt(item.RouteItemId)} | " +
                $"{EscapeMarkdownCell(item.Field)} | " +
                $"{EscapeMarkdownCell(item.DiagnosisParameterName)} | " +
                $"{EscapeMarkdownCell(item.Message)} | " +
                $"{EscapeMarkdownCell(item.Expression ?? item.Comment)} |");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Exports unsupported legacy diagnostics to CSV.
    /// </summary>
    public static string ToCsv(DiagnosticLegacyUnsupportedReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var sb = new System.Text.StringBuilder();

        // The twelve header names fix the column order. Every data row must pass its values in
        // this same order, which differs from the Markdown order, for example
        // diagnosisParameterName coming before routeItemId.
        AppendCsvRow(
            sb,
            "recordType",
            "severity",
            "code",
            "source",
            "occurrenceCount",
            "diagnosisParameterId",
            "diagnosisParameterName",
            "routeItemId",
            "field",
            "expression",
            "message",
            "comment");

        foreach (var item in report.Items)
        {
            // Unlike the Markdown table, Expression and Comment get separate columns, and every
            // row carries the same record type tag.
            AppendCsvRow(
                sb,
                "unsupportedLegacy",
                item.Severity.ToString(),
                item.Code,
                item.Source,
                item.OccurrenceCount.ToString(CultureInfo.InvariantCulture),
                item.DiagnosisParameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                item.DiagnosisParameterName,
                item.RouteItemId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                item.Field,
                item.Expression,
                item.Message,
                item.Comment);
        }

        return sb.ToString();
    }

    private static void AppendCsvRow(
        System.Text.StringBuilder sb,
        params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            // A comma goes before every value but the first, so values a, b and c give a,b,c with
            // no trailing separator.
            if (i > 0)
            {
                sb.Append(',');
            }

            sb.Append(EscapeCsv(values[i]));
        }

        sb.AppendLine();
    }

    private static string EscapeCsv(string value)
    {
        // Null and empty both yield an empty field, so the two cannot be told apart in the output.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Only a comma, double quote, CR or LF forces quoting. Leading or trailing spaces are left
        // unquoted.
        var requiresQuoting =
            value.Contains(',', StringComparison.Ordinal) ||
            value.Contains('"', StringComparison.Ordinal) ||
            value.Contains('\n', StringComparison.Ordinal) ||
            value.Contains('\r', StringComparison.Ordinal);

        if (!requiresQuoting)
        {
            return value;
        }

        // Inner quotes are doubled before wrapping, so He said "hi" becomes "He said ""hi""".
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private static string EscapeMarkdownCell(string value)
    {
        // Whitespace-only values also become empty cells.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Each CR and LF becomes a space so the row stays on one line, for example "a\r\nb"
        // becomes "a  b". Pipes are escaped so they are not read as column breaks. Trim runs last,
        // removing spaces left by line breaks at the edges.
        return value
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Trim();
    }

    private static string FormatNullableInt(int? value)
    {
        // A null id gives an empty cell.
        return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }
}

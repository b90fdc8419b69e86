/*
 * Renders a legacy dry-run comparison as text, either as a Markdown report or as a CSV table. Both
 * public methods only read the comparison and build their output in a local StringBuilder, so they
 * share no state and may be called in any order. The Markdown path writes a summary section and
 * then a table of differences, escaping names and cell text through its helpers. The CSV path
 * writes a fixed header, one summary row and then one row per difference, quoting only the cells
 * that need it.
 */
using System.Globalization;
using System.Text;

namespace Galvotra.Diagnostics;

public static class DiagnosticLegacyDryRunComparisonExporter
{
    public static string ToMarkdown(DiagnosticLegacyDryRunComparison comparison)
    {
        ArgumentNullException.ThrowIfNull(comparison);

        var sb = new StringBuilder();
        sb.AppendLine("# Legacy diagnosis dry-run comparison");
        sb.AppendLine();
        sb.AppendLine("## Summary");
        sb.AppendLine();
        sb.AppendLine($"- Left: `{EscapeMarkdownInline(comparison.LeftName)}`");
        sb.AppendLine($"- Right: `{EscapeMarkdownInline(comparison.RightName)}`");
        sb.AppendLine($"- Equivalent: **{comparison.IsEquivalent}**");
        // G17 prints the tolerance with enough digits to round-trip the double, so 0.1 appears as
        // 0.10000000000000001; interpolation formats it with the current culture.
        sb.AppendLine($"- Tolerance: {comparison.Tolerance:G17}");
        sb.AppendLine($"- State: {comparison.LeftState} -> {comparison.RightState}");
        sb.AppendLine($"- Differences: {comparison.DifferenceCount}; errors={comparison.ErrorCount}; warnings={comparison.WarningCount}; info={comparison.InfoCount}");
        sb.AppendLine($"- States: left={comparison.Summary.LeftStateCount}; right={comparison.Summary.RightStateCount}; matched={comparison.Summary.MatchedStateCount}; missingLeft={comparison.Summary.MissingInLeftCount}; missingRight={comparison.Summary.MissingInRightCount}");
        sb.AppendLine($"- Buckets: status={comparison.Summary.StatusDifferenceCount}; faultState={comparison.Summary.FaultStateDifferenceCount}; value={comparison.Summary.ValueDifferenceCount}; summary={comparison.Summary.SummaryDifferenceCount}; preflight={comparison.Summary.PreflightDifferenceCount}; trace={comparison.Summary.TraceDifferenceCount}");
        sb.AppendLine();

        sb.AppendLine("## Differences");
        sb.AppendLine();

        // With an empty list the report ends here, so no table header is written.
        if (comparison.Differences.Count == 0)
        {
            sb.AppendLine("No differences.");
            return sb.ToString();
        }

        sb.AppendLine("| # | Severity | Code | ParameterId | RouteItemId | Field | Left | Right | Title | Details |");
        // The alignment row right-aligns the row number and the two id columns.
        sb.AppendLine("|---:|---|---|---:|---:|---|---|---|---|---|");

        // Row numbers start at 1 and follow the order of Differences.
        var index = 1;
        foreach (var item in comparison.Differences)
        {
            // Severity is written unescaped; the text fields pass through EscapeMarkdownCell so a
            // pipe or line break inside them cannot split the row, and null ids become blank
            // cells.
            sb.AppendLine(
                $"| {index++} " +
                $"| {item.Severity} " +
                $"| {EscapeMarkdownCell(item.Code)} " +
                $"| {FormatNullableInt(item.DiagnosisParameterId)} " +
                $"| {FormatNullableInt(item.RouteItemId)} " +
                $"| {EscapeMarkdownCell(item.Field)} " +
                $"| {EscapeMarkdownCell(item.LeftValue)} " +
                $"| {EscapeMarkdownCell(item.RightValue)} " +
                $"| {EscapeMarkdownCell(item.Title)} " +
                $"| {EscapeMarkdownCell(item.Details)} |");
        }

        return sb.ToString();
    }

    public static string ToCsv(DiagnosticLegacyDryRunComparison comparison)
    {
        ArgumentNullException.ThrowIfNull(comparison);

        var sb = new StringBuilder();

        AppendCsvRow(
            sb,
            "recordType",
            "severity",
            "code",
            "diagnosisParameterId",
            "diagnosisParameterName",
            "routeItemId",
            "tagAddr",
            "field",
            "left",
            "right",
            "title",
            "details");

        // The summary row reuses the header's twelve columns: severity is Info when equivalent and
        // Warning otherwise, left and right hold the two states, and details pack the counts and
        // tolerance into one cell.
        AppendCsvRow(
            sb,
            "summary",
            comparison.IsEquivalent
                ? DiagnosisParameterImportIssueSeverity.Info.ToString()
                : DiagnosisParameterImportIssueSeverity.Warning.ToString(),
            "comparison.summary",
            "",
            "",
            "",
            "",
            "",
            comparison.LeftState.ToString(),
            comparison.RightState.ToString(),
            comparison.IsEquivalent ? "equivalent" : "different",
            $"differences={comparison.DifferenceCount}; errors={comparison.ErrorCount}; warnings={comparison.WarningCount}; tolerance={comparison.Tolerance:G17}");

        foreach (var item in comparison.Differences)
        {
            // Ids are formatted with the invariant culture so they read the same on any locale;
            // absent values become empty cells, and AppendCsvRow turns a null Title or Details
            // into an empty cell.
            AppendCsvRow(
                sb,
                "difference",
                item.Severity.ToString(),
                item.Code,
                item.DiagnosisParameterId?.ToString(CultureInfo.InvariantCulture) ?? "",
                item.DiagnosisParameterName ?? "",
                item.RouteItemId?.ToString(CultureInfo.InvariantCulture) ?? "",
                item.TagAddr ?? "",
                item.Field ?? "",
                item.LeftValue ?? "",
                item.RightValue ?? "",
                item.Title,
                item.Details);
        }

        return sb.ToString();
    }

    private static string FormatNullableInt(int? value)
    {
        return value?.ToString(CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Only backticks are escaped because the value is placed inside a backtick span, so a`b
    /// becomes a\`b.
    /// </summary>
    private static string EscapeMarkdownInline(string value)
    {
        return (value ?? string.Empty)
            .Replace("`", "\\`", StringComparison.Ordinal);
    }

    /// <summary>
    /// Pipes are escaped so they do not end the cell, and CR and LF become spaces because a table
    /// row must stay on one line; a|b followed by CRLF and c becomes a\|b, two spaces, c.
    /// </summary>
    private static string EscapeMarkdownCell(string value)
    {
        return (value ?? string.Empty)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    private static void AppendCsvRow(StringBuilder sb, params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            // The separator goes before every cell but the first, so rows have no trailing comma.
            if (i > 0)
                sb.Append(',');

            AppendCsvCell(sb, values[i] ?? string.Empty);
        }

        // AppendLine ends each row with Environment.NewLine, so the line terminator follows the
        // platform.
        sb.AppendLine();
    }

    private static void AppendCsvCell(StringBuilder sb, string value)
    {
        // A cell is quoted only when it holds a comma, double quote, CR or LF; plain text such as
        // ok is written as is.
        var needsQuotes =
            value.Contains(',', StringComparison.Ordinal) ||
            value.Contains('"', StringComparison.Ordinal) ||
            value.Contains('\n', StringComparison.Ordinal) ||
            value.Contains('\r', StringComparison.Ordinal);

        if (!needsQuotes)
        {
            sb.Append(value);
            return;
        }

        sb.Append('"');
        // Embedded quotes are doubled inside the quoted cell, so the value 5" is written as "5""".
        sb.Append(value.Replace("\"", "\"\"", StringComparison.Ordinal));
        sb.Append('"');
    }
}

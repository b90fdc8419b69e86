/*
 * Renders a legacy expected-report comparison either as a Markdown document or as CSV text, each
 * built in one pass into a StringBuilder. ToMarkdown writes a summary and the recommendations,
 * then one table each for defects, support velocities and object states, and writes a sentence
 * instead of a table when a list is empty. ToCsv flattens the same three lists into rows under one
 * fourteen-column header, with the first column naming the kind of row. Both outputs share the
 * invariant-culture number formatters, which write missing or non-finite values as empty text, and
 * each output has its own text escaper.
 */
using System.Globalization;
using System.Text;

namespace Galvotra.Diagnostics; 
public static class DiagnosticLegacyExpectedReportComparisonExporter {
    public static string ToMarkdown(DiagnosticLegacyExpectedReportComparison comparison) {
        ArgumentNullException.ThrowIfNull(comparison);

        var summary = comparison.Summary;
        var sb = new StringBuilder();

        sb.AppendLine("# Legacy expected report comparison");
        sb.AppendLine();
        sb.AppendLine("## Summary");
        sb.AppendLine();
        // The unit goes through inline escaping, which turns line breaks into spaces so the bullet
        // stays on one line.
        sb.AppendLine($"- Unit: **{EscapeMarkdownInline(summary.ExpectedUnit)}**");
        // The "O" round-trip specifier writes the dates in a form that does not depend on the
        // current culture.
        sb.AppendLine($"- Expected date: {summary.ExpectedDate:O}");
        // FormatDouble yields empty text for NaN or infinity, so a non-finite delta prints as
        // "delta= sec".
        sb.AppendLine($"- Actual date: {summary.ActualDate:O}; delta={FormatDouble(summary.DateDeltaSeconds)} sec");
        sb.AppendLine($"- Actual dry-run state: **{summary.ActualState}**");
        sb.AppendLine($"- Defects: expected={summary.ExpectedDefectCount}; actual={summary.ActualDefectCount}; matched={summary.MatchedDefectCount}; missing={summary.MissingDefectCount}; unexpected={summary.UnexpectedDefectCount}");
        sb.AppendLine($"- Support velocities: expected={summary.ExpectedVelocityCount}; preferred matches={summary.PreferredVelocityMatchCount}; closest matches={summary.ClosestVelocityMatchCount}; within tolerance={summary.VelocityWithinToleranceCount}; outside={summary.VelocityOutsideToleranceCount}; tolerance={FormatDouble(summary.VelocityTolerance)}");
        sb.AppendLine($"- Velocity diff: max={FormatNullableDouble(summary.MaxVelocityAbsDiff)}; avg={FormatNullableDouble(summary.AvgVelocityAbsDiff)}");
        sb.AppendLine();

        sb.AppendLine("## Recommendations");
        sb.AppendLine();
        // With no recommendations, only the heading and the blank lines around it are written.
        foreach (var recommendation in comparison.Recommendations)
            sb.AppendLine($"- {EscapeMarkdownInline(recommendation)}");

        sb.AppendLine();
        sb.AppendLine("## Expected defects");
        sb.AppendLine();

        if (comparison.Defects.Count == 0) {
            sb.AppendLine("No expected defects.");
        }
        else {
            sb.AppendLine("| # | Match | Score | Object | Expected defect | Probability | Severity | Actual | Comment |");
            // A "---:" cell right-aligns its column, which here is used for the numeric columns #,
            // Score and Probability.
            sb.AppendLine("|---:|---|---:|---|---|---:|---|---|---|");

            // The row counter starts at 1 and is post-incremented inside the concatenation, so it
            // resets for each table.
            var index = 1;
            foreach (var item in comparison.Defects) {
                // Concatenating the bool writes "True" or "False". When no actual defect was
                // found, Actual?.Name is null and EscapeMarkdownCell turns it into an empty cell.
                sb.AppendLine(
                    "| " + index++ +
                    " | " + item.IsMatched +
                    " | " + FormatDouble(item.MatchScore) +
                    " | " + EscapeMarkdownCell(item.Expected.ObjectName) +
                    " | " + EscapeMarkdownCell(item.Expected.Name) +
                    " | " + FormatDouble(item.Expected.ProbabilityPercent) +
                    " | " + EscapeMarkdownCell(item.Expected.SeverityText) +
                    " | " + EscapeMarkdownCell(item.Actual?.Name) +
                    " | " + EscapeMarkdownCell(item.Comment) +
                    " |");
            }
        }

        sb.AppendLine();
        sb.AppendLine("## Support velocities");
        sb.AppendLine();

        if (comparison.SupportVelocities.Count == 0) {
            sb.AppendLine("No expected support velocities.");
        }
        else {
            sb.AppendLine("| # | Point | Direction | Expected | Preferred actual | Preferred diff | Closest actual | Closest diff | Comment |");
            sb.AppendLine("|---:|---:|---|---:|---|---:|---|---:|---|");

            var index = 1;
            foreach (var item in comparison.SupportVelocities) {
                // FormatActualVelocity writes an empty cell when there is no preferred or closest
                // actual, and FormatNullableDouble does the same for the matching diff.
                sb.AppendLine(
                    "| " + index++ +
                    " | " + item.Expected.Point +
                    " | " + EscapeMarkdownCell(item.Expected.Direction) +
                    " | " + FormatDouble(item.Expected.Value) +
                    " | " + FormatActualVelocity(item.PreferredActual) +
                    " | " + FormatNullableDouble(item.PreferredAbsDiff) +
                    " | " + FormatActualVelocity(item.ClosestActual) +
                    " | " + FormatNullableDouble(item.ClosestAbsDiff) +
                    " | " + EscapeMarkdownCell(item.Comment) +
                    " |");
            }
        }

        sb.AppendLine();
        sb.AppendLine("## Object states");
        sb.AppendLine();

        if (comparison.ObjectStates.Count == 0) {
            sb.AppendLine("No expected object states.");
        }
        else {
            sb.AppendLine("| # | Object | Expected | Actual overall | Match | Comment |");
            sb.AppendLine("|---:|---|---|---|---|---|");

            var index = 1;
            foreach (var item in comparison.ObjectStates) {
                sb.AppendLine(
                    "| " + index++ +
                    " | " + EscapeMarkdownCell(item.ObjectName) +
                    " | " + EscapeMarkdownCell(item.ExpectedStateText) +
                    " | " + item.ActualOverallState +
                    " | " + item.IsMatch +
                    " | " + EscapeMarkdownCell(item.Comment) +
                    " |");
            }
        }

        return sb.ToString();
    }
    
    
    public static string ToCsv(DiagnosticLegacyExpectedReportComparison comparison) {
        ArgumentNullException.ThrowIfNull(comparison);

        var sb = new StringBuilder();

        // The header fixes fourteen columns, and every row below passes exactly fourteen values in
        // this order. Adding or dropping a value in any row shifts every later field of that row
        // into the wrong column.
        AppendCsvRow(
            sb,
            "recordType",
            "matched",
            "point",
            "direction",
            "expected",
            "actual",
            "absDiff",
            "relativeDiffPercent",
            "object",
            "name",
            "probability",
            "severity",
            "tagAddr",
            "comment");

        // Defect rows leave the point, direction, expected, diff and relative-diff columns empty.
        // They take the actual name and tag address from the matched actual, or leave those fields
        // empty when there is none.
        foreach (var item in comparison.Defects) {
            AppendCsvRow(
                sb,
                "defect",
                item.IsMatched.ToString(CultureInfo.InvariantCulture),
                "",
                "",
                "",
                item.Actual?.Name ?? "",
                "",
                "",
                item.Expected.ObjectName,
                item.Expected.Name,
                FormatDouble(item.Expected.ProbabilityPercent),
                item.Expected.SeverityText,
                item.Actual?.TagAddr ?? "",
                item.Comment);
        }

        // Every velocity item yields one velocityPreferred row, even without a preferred actual,
        // in which case actual, diffs and tagAddr stay empty. Its matched column holds whether the
        // preferred value is within tolerance, not whether a match exists.
        foreach (var item in comparison.SupportVelocities) {
            AppendCsvRow(
                sb,
                "velocityPreferred",
                item.PreferredWithinTolerance.ToString(CultureInfo.InvariantCulture),
                item.Expected.Point.ToString(CultureInfo.InvariantCulture),
                item.Expected.Direction,
                FormatDouble(item.Expected.Value),
                FormatNullableDouble(item.PreferredActual?.Value),
                FormatNullableDouble(item.PreferredAbsDiff),
                FormatNullableDouble(item.PreferredRelativeDiffPercent),
                "",
                "",
                "",
                "",
                item.PreferredActual?.TagAddr ?? "",
                item.Comment);

            // A second row is written only when a closest actual exists and differs from the
            // preferred one, so the same reading is not listed twice. The null check also lets the
            // row below read ClosestActual directly.
            if (item.ClosestActual != null && item.ClosestActual != item.PreferredActual) {
                AppendCsvRow(
                    sb,
                    "velocityClosest",
                    item.ClosestWithinTolerance.ToString(CultureInfo.InvariantCulture),
                    item.Expected.Point.ToString(CultureInfo.InvariantCulture),
                    item.Expected.Direction,
                    FormatDouble(item.Expected.Value),
                    FormatDouble(item.ClosestActual.Value),
                    FormatNullableDouble(item.ClosestAbsDiff),
                    FormatNullableDouble(item.ClosestRelativeDiffPercent),
                    "",
                    "",
                    "",
                    "",
                    item.ClosestActual.TagAddr,
                    item.Comment);
            }
        }

        // Object-state rows put the expected state text in the expected column and the actual
        // overall state in the actual column, leaving the numeric columns empty.
        foreach (var item in comparison.ObjectStates) {
            AppendCsvRow(
                sb,
                "objectState",
                item.IsMatch.ToString(CultureInfo.InvariantCulture),
                "",
                "",
                item.ExpectedStateText,
                item.ActualOverallState.ToString(),
                "",
                "",
                item.ObjectName,
                "",
                "",
                "",
                "",
                item.Comment);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Combines the value and its tag address, so a value of 4.5 with tag "T1" becomes "4.5 (T1)".
    /// A missing actual yields an empty string.
    /// </summary>
    private static string FormatActualVelocity(DiagnosticLegacyActualVelocity? actual) {
        if (actual is null)
            return string.Empty;

        return
            FormatDouble(actual.Value) +
            " (" + EscapeMarkdownInline(actual.TagAddr) + ")";
    }

    /// <summary>
    /// Every value is CSV-escaped, and values are joined with commas without a trailing one.
    /// AppendLine ends the row, so each call produces exactly one record.
    /// </summary>
    private static void AppendCsvRow(StringBuilder sb, params string[] values) {
        for (var i = 0; i < values.Length; i++) {
            if (i > 0)
                sb.Append(',');

            sb.Append(EscapeCsv(values[i]));
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Null and empty values both become an empty field. A value is quoted only if it holds a
    /// comma, a double quote, CR or LF, and inner quotes are doubled, so a"b,c becomes "a""b,c".
    /// </summary>
    private static string EscapeCsv(string? value) {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        if (!value.Contains(',', StringComparison.Ordinal) &&
            !value.Contains('"', StringComparison.Ordinal) &&
            !value.Contains('\n', StringComparison.Ordinal) &&
            !value.Contains('\r', StringComparison.Ordinal)) {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Null or whitespace-only text becomes an empty cell. Line breaks become spaces so a row stays
    /// on one line, pipes are escaped so they do not split the cell, and the result is trimmed, so
    /// "a|b\n" becomes "a\|b".
    /// </summary>
    private static string EscapeMarkdownCell(string? value) {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Used for the unit, the recommendations and tag addresses. It only turns line breaks into
    /// spaces and trims the result, leaving other characters as they are.
    /// </summary>
    private static string EscapeMarkdownInline(string value) {
        return value
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
    }
    
    /// <summary>
    /// Null and non-finite values both become empty text, so a cell or field for an absent diff
    /// stays blank.
    /// </summary>
    private static string FormatNullableDouble(double? value) {
        return value.HasValue && double.IsFinite(value.Value) ? FormatDouble(value.Value) : string.Empty;
    }

    /// <summary>
    /// G6 keeps at most six significant digits, so 3.14159265 becomes "3.14159" and 1234567 becomes
    /// "1.23457E+06". The invariant culture keeps the decimal point as '.', so a CSV field never
    /// gains a comma that would need quoting.
    /// </summary>
    private static string FormatDouble(double value) {
        if (!double.IsFinite(value))
            return string.Empty;

        return value.ToString("G6", CultureInfo.InvariantCulture);
    }
    

}

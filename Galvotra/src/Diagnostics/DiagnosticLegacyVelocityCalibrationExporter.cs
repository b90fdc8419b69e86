/*
 * Turns a legacy velocity calibration report into two text forms: a readable Markdown document and
 * a flat CSV table. ToMarkdown writes a summary, the recommendations, and a ranked table of every
 * selector result in the order the report gives them. If the report has a best scale fit, it also
 * adds that fit's match rows. ToCsv writes a header and then, for each selector result, one
 * "selector" row followed by one "match" row per match. Both methods format numbers through
 * FormatDouble, and text is escaped by the Markdown helpers or by AppendCsvRow.
 */
using System.Globalization;
using System.Text;

namespace Galvotra.Diagnostics;

public static class DiagnosticLegacyVelocityCalibrationExporter
{
    public static string ToMarkdown(DiagnosticLegacyVelocityCalibrationReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var sb = new StringBuilder();
        var s = report.Summary;

        sb.AppendLine("# Legacy velocity calibration");
        sb.AppendLine();
        sb.AppendLine("## Summary");
        sb.AppendLine();
        sb.AppendLine($"- Unit: **{EscapeMarkdownInline(s.ExpectedUnit)}**");
        sb.AppendLine($"- Expected date: {s.ExpectedDate:O}");
        sb.AppendLine($"- Expected velocities: {s.ExpectedVelocityCount}");
        sb.AppendLine($"- Spectra: {s.SpectrumInputCount}; route items: {s.RouteItemCount}; selectors: {s.CandidateSelectorCount}; selector/metric results: {s.SelectorResultCount}");
        // Either best fit may be null, and then its summary bullet is left out rather than printed
        // empty.
        if (s.BestScaleFit != null)
            sb.AppendLine($"- Best scale: {EscapeMarkdownInline(s.BestScaleFit.Selector)} / {EscapeMarkdownInline(s.BestScaleFit.Metric)}; multiplier={FormatDouble(s.BestScaleFit.ScaleFit.Multiplier)}; MAE={FormatDouble(s.BestScaleFit.ScaleFit.MeanAbsError)}; max={FormatDouble(s.BestScaleFit.ScaleFit.MaxAbsError)}");
        if (s.BestAffineFit != null)
            sb.AppendLine($"- Best affine: {EscapeMarkdownInline(s.BestAffineFit.Selector)} / {EscapeMarkdownInline(s.BestAffineFit.Metric)}; multiplier={FormatDouble(s.BestAffineFit.AffineFit.Multiplier)}; offset={FormatDouble(s.BestAffineFit.AffineFit.Offset)}; MAE={FormatDouble(s.BestAffineFit.AffineFit.MeanAbsError)}; max={FormatDouble(s.BestAffineFit.AffineFit.MaxAbsError)}");
        sb.AppendLine();

        sb.AppendLine("## Recommendations");
        sb.AppendLine();
        foreach (var r in report.Recommendations)
            sb.AppendLine($"- {EscapeMarkdownInline(r)}");
        sb.AppendLine();

        sb.AppendLine("## Top selector fits");
        sb.AppendLine();
        sb.AppendLine("| # | Selector | Metric | Matches | Scale k | Scale MAE | Scale max | Affine k | Affine b | Affine MAE | Affine max |");
        sb.AppendLine("|---:|---|---|---:|---:|---:|---:|---:|---:|---:|---:|");
        // Rank is only the position in SelectorResults as supplied; nothing here sorts, so "top"
        // depends on the order the report already holds.
        var rank = 1;
        foreach (var x in report.SelectorResults)
        {
            sb.AppendLine($"| {rank++} | {EscapeMarkdownCell(x.Selector)} | {EscapeMarkdownCell(x.Metric)} | {x.MatchCount} | {FormatDouble(x.ScaleFit.Multiplier)} | {FormatDouble(x.ScaleFit.MeanAbsError)} | {FormatDouble(x.ScaleFit.MaxAbsError)} | {FormatDouble(x.AffineFit.Multiplier)} | {FormatDouble(x.AffineFit.Offset)} | {FormatDouble(x.AffineFit.MeanAbsError)} | {FormatDouble(x.AffineFit.MaxAbsError)} |");
        }
        sb.AppendLine();

        var best = s.BestScaleFit;
        // With no best scale fit the whole section, heading included, is skipped.
        if (best != null)
        {
            sb.AppendLine("## Best scale-fit matches");
            sb.AppendLine();
            sb.AppendLine("| Point | Direction | Expected | Source | Predicted | Diff | Tag | ");
            sb.AppendLine("|---:|---|---:|---:|---:|---:|---|");
            // Only scale-fit columns are shown per match, because this section is tied to the best
            // scale fit.
            foreach (var m in best.Matches)
            {
                sb.AppendLine($"| {m.Point} | {EscapeMarkdownCell(m.Direction)} | {FormatDouble(m.ExpectedValue)} | {FormatDouble(m.SourceValue)} | {FormatDouble(m.ScalePrediction)} | {FormatDouble(m.ScaleAbsDiff)} | {EscapeMarkdownCell(m.TagAddr)} |");
            }
        }

        return sb.ToString();
    }

    public static string ToCsv(DiagnosticLegacyVelocityCalibrationReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var sb = new StringBuilder();
        AppendCsvRow(sb,
            "recordType",
            "rank",
            "selector",
            "metric",
            "matches",
            "scaleMultiplier",
            "scaleOffset",
            "scaleMae",
            "scaleMax",
            "affineMultiplier",
            "affineOffset",
            "affineMae",
            "affineMax",
            "point",
            "direction",
            "expected",
            "source",
            "prediction",
            "diff",
            "tagAddr");

        // One rank value labels a selector row and all of its match rows, so it is incremented
        // only after the matches are written.
        var rank = 1;
        foreach (var x in report.SelectorResults)
        {
            // The seven match columns stay empty, which keeps every row at the header's twenty
            // columns.
            AppendCsvRow(sb,
                "selector",
                rank.ToString(CultureInfo.InvariantCulture),
                x.Selector,
                x.Metric,
                x.MatchCount.ToString(CultureInfo.InvariantCulture),
                FormatDouble(x.ScaleFit.Multiplier),
                FormatDouble(x.ScaleFit.Offset),
                FormatDouble(x.ScaleFit.MeanAbsError),
                FormatDouble(x.ScaleFit.MaxAbsError),
                FormatDouble(x.AffineFit.Multiplier),
                FormatDouble(x.AffineFit.Offset),
                FormatDouble(x.AffineFit.MeanAbsError),
                FormatDouble(x.AffineFit.MaxAbsError),
                "",
                "",
                "",
                "",
                "",
                "",
                "");

            foreach (var m in x.Matches)
            {
                // Selector and fit columns are repeated on each match row, so a row can be
                // filtered or sorted without looking back at its selector row.
                AppendCsvRow(sb,
                    "match",
                    rank.ToString(CultureInfo.InvariantCulture),
                    x.Selector,
                    x.Metric,
                    x.MatchCount.ToString(CultureInfo.InvariantCulture),
                    FormatDouble(x.ScaleFit.Multiplier),
                    FormatDouble(x.ScaleFit.Offset),
                    FormatDouble(x.ScaleFit.MeanAbsError),
                    FormatDouble(x.ScaleFit.MaxAbsError),
                    FormatDouble(x.AffineFit.Multiplier),
                    FormatDouble(x.AffineFit.Offset),
                    FormatDouble(x.AffineFit.MeanAbsError),
                    FormatDouble(x.AffineFit.MaxAbsError),
                    m.Point.ToString(CultureInfo.InvariantCulture),
                    m.Direction,
                    FormatDouble(m.ExpectedValue),
                    FormatDouble(m.SourceValue),
                    FormatDouble(m.ScalePrediction),
                    FormatDouble(m.ScaleAbsDiff),
                    m.TagAddr);
            }

            rank++;
        }

        return sb.ToString();
    }

    /// <summary>
    /// G6 keeps at most six significant digits, so 1.23456789 becomes "1.23457". The invariant
    /// culture always uses '.' as the decimal separator, which keeps numbers from adding commas to
    /// CSV fields.
    /// </summary>
    private static string FormatDouble(double value)
    {
        return value.ToString("G6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null becomes empty, and '|' is escaped so it cannot split a Markdown table cell.
    /// </summary>
    private static string EscapeMarkdownInline(string value)
    {
        return (value ?? string.Empty).Replace("|", "\\|", StringComparison.Ordinal);
    }

    /// <summary>
    /// A line break would end the table row early, so CR and LF each become a space; "a\r\nb" turns
    /// into "a  b".
    /// </summary>
    private static string EscapeMarkdownCell(string value)
    {
        return EscapeMarkdownInline(value)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// A null field is written as empty. A field containing a quote, comma, CR or LF is wrapped in
    /// quotes with inner quotes doubled, so a"b is written as "a""b".
    /// </summary>
    private static void AppendCsvRow(StringBuilder sb, params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            if (i > 0) sb.Append(',');
            var v = values[i] ?? string.Empty;
            if (v.Contains('"', StringComparison.Ordinal) || v.Contains(',', StringComparison.Ordinal) || v.Contains('\n', StringComparison.Ordinal) || v.Contains('\r', StringComparison.Ordinal))
                sb.Append('"').Append(v.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
            else
                sb.Append(v);
        }

        // Each row ends with Environment.NewLine, even after the last field.
        sb.AppendLine();
    }
}

/*
 * Turns a diagnostic prognosis result into two text reports, a Markdown document and a flat CSV
 * table. Both public methods use the explanation stored on the result, or build one with
 * DiagnosticPrognosisExplanationBuilder.Build when it is null. They then walk the same sections in
 * the same order: summary, quality with its factors, sanity check with its issues, defect groups
 * with their top defects, and explanation rules. The Markdown path gives each later section to a
 * private Append…Markdown helper, while the CSV path writes one row per record through
 * AppendCsvRow. Shared helpers make text fit each format and print numbers with the invariant
 * culture, leaving NaN and infinities blank.
 */
using System.Globalization;
using System.Text;

namespace Galvotra.Diagnostics;

/// <summary>
/// Exports diagnostic prognosis explanation to Markdown and CSV.
/// </summary>
public static class DiagnosticPrognosisExporter
{
    /// <summary>
    /// Builds the whole Markdown report in one StringBuilder, starting with a bullet summary and
    /// the explanation text, then adding quality, sanity, defect-group and rule sections in a fixed
    /// order.
    /// </summary>
    public static string ToMarkdown(DiagnosticPrognosisResult prognosis)
    {
        ArgumentNullException.ThrowIfNull(prognosis);

        // Uses the stored explanation when present and otherwise builds one, so every later line
        // reads its fields from one explanation in either case.
        var explanation = prognosis.Explanation ?? DiagnosticPrognosisExplanationBuilder.Build(prognosis);
        var sb = new StringBuilder();

        sb.AppendLine("# Diagnostic prognosis analysis");
        sb.AppendLine();

        sb.AppendLine("## Summary");
        sb.AppendLine();
        sb.AppendLine($"- Supported: {prognosis.IsSupported}");
        sb.AppendLine($"- Forecast state: **{prognosis.State}**");
        sb.AppendLine($"- Date: {prognosis.Date:O}");
        sb.AppendLine($"- Current severity: {Format(prognosis.CurrentSeverity)}");
        sb.AppendLine($"- Forecast severity: {Format(prognosis.ForecastSeverity)}");
        sb.AppendLine($"- Slope: {Format(prognosis.SlopePerDay)}/day");
        sb.AppendLine($"- History count: {prognosis.HistoryCount}");
        // Free text such as the model name goes through EscapeMarkdownInline, which turns line
        // breaks into spaces so one value cannot break the bullet list across lines.
        sb.AppendLine($"- Model: {EscapeMarkdownInline(prognosis.ModelName)}, power={prognosis.PolynomialPower}");
        sb.AppendLine($"- Primary group: {EscapeMarkdownInline(explanation.PrimaryDefectGroup)}");
        sb.AppendLine($"- Primary defect: {EscapeMarkdownInline(explanation.PrimaryDefectName)}");
        sb.AppendLine($"- Quality: **{explanation.QualityLevel}**; reliable={explanation.IsReliable}");
        sb.AppendLine($"- Sanity: **{(explanation.IsConsistent ? "consistent" : "needs review")}**");

        // The comment bullet is written only when the comment has visible text, so blank or
        // whitespace-only comments leave no empty "Comment:" line.
        if (!string.IsNullOrWhiteSpace(prognosis.Comment))
        {
            sb.AppendLine($"- Comment: {EscapeMarkdownInline(prognosis.Comment)}");
        }

        sb.AppendLine();
        sb.AppendLine("## Explanation");
        sb.AppendLine();
        sb.AppendLine(EscapeMarkdownInline(explanation.Summary));
        sb.AppendLine();

        // Unlike the later sections, which print a placeholder sentence when empty, the Reasons
        // heading is left out entirely when there are no reasons.
        if (explanation.Reasons.Count > 0)
        {
            sb.AppendLine("### Reasons");
            sb.AppendLine();
            foreach (var reason in explanation.Reasons)
            {
                sb.AppendLine($"- {EscapeMarkdownInline(reason)}");
            }
            sb.AppendLine();
        }

        // Each helper writes its own heading and handles a null or empty input itself, so these
        // calls need no checks here; their order sets the order of sections in the output.
        AppendQualityMarkdown(sb, prognosis.Quality);
        AppendSanityMarkdown(sb, prognosis.Sanity);
        AppendGroupsMarkdown(sb, explanation.Groups);
        AppendRulesMarkdown(sb, explanation.Rules);

        return sb.ToString();
    }

    /// <summary>
    /// Writes a CSV table in which every record, whatever its kind, fills the same 14 columns, with
    /// "recordType" telling the kinds apart and unused columns left empty.
    /// </summary>
    public static string ToCsv(DiagnosticPrognosisResult prognosis)
    {
        ArgumentNullException.ThrowIfNull(prognosis);

        var explanation = prognosis.Explanation ?? DiagnosticPrognosisExplanationBuilder.Build(prognosis);
        var sb = new StringBuilder();

        // Header row; AppendCsvRow does not check the count, so every row below must pass exactly
        // these 14 values in this order or its columns shift.
        AppendCsvRow(
            sb,
            "recordType",
            "severity",
            "code",
            "state",
            "date",
            "defectGroup",
            "diagnosisParameterId",
            "diagnosisParameterName",
            "currentSeverity",
            "forecastSeverity",
            "slopePerDay",
            "qualityLevel",
            "message",
            "details");

        // Exactly one "prognosis" row is always written, carrying the primary defect name in the
        // diagnosisParameterName column and the result comment in details.
        AppendCsvRow(
            sb,
            "prognosis",
            "",
            "prognosis.summary",
            prognosis.State.ToString(),
            prognosis.Date.ToString("O", CultureInfo.InvariantCulture),
            explanation.PrimaryDefectGroup ?? string.Empty,
            "",
            explanation.PrimaryDefectName ?? string.Empty,
            Format(prognosis.CurrentSeverity),
            Format(prognosis.ForecastSeverity),
            Format(prognosis.SlopePerDay),
            explanation.QualityLevel.ToString(),
            explanation.Summary,
            prognosis.Comment ?? string.Empty);

        // Quality rows appear only when quality is present; its score goes in the forecastSeverity
        // column because the table has no separate score column.
        if (prognosis.Quality is { } quality)
        {
            AppendCsvRow(
                sb,
                "quality",
                "",
                "prognosis.quality",
                prognosis.State.ToString(),
                prognosis.Date.ToString("O", CultureInfo.InvariantCulture),
                explanation.PrimaryDefectGroup ?? string.Empty,
                "",
                "",
                "",
                Format(quality.Score),
                "",
                quality.Level.ToString(),
                quality.Comment,
                $"reliable={quality.IsReliable}");

            // One row per quality factor follows the quality row, with the penalty put in front of
            // the details, e.g. a penalty of 0.25 gives "penalty=0.25; " followed by the factor
            // details.
            foreach (var factor in quality.Factors)
            {
                AppendCsvRow(
                    sb,
                    "qualityFactor",
                    "",
                    factor.Code,
                    prognosis.State.ToString(),
                    prognosis.Date.ToString("O", CultureInfo.InvariantCulture),
                    explanation.PrimaryDefectGroup ?? string.Empty,
                    "",
                    "",
                    "",
                    "",
                    "",
                    quality.Level.ToString(),
                    factor.Title,
                    "penalty=" + Format(factor.Penalty) + "; " + factor.Details);
            }
        }

        if (prognosis.Sanity is { } sanity)
        {
            // The severity column is derived here: "Info" when the check is consistent, "Warning"
            // otherwise.
            AppendCsvRow(
                sb,
                "sanity",
                sanity.IsConsistent ? "Info" : "Warning",
                "prognosis.sanity",
                prognosis.State.ToString(),
                prognosis.Date.ToString("O", CultureInfo.InvariantCulture),
                explanation.PrimaryDefectGroup ?? string.Empty,
                "",
                "",
                "",
                "",
                "",
                explanation.QualityLevel.ToString(),
                sanity.IsConsistent ? "consistent" : "needs review",
                sanity.Comment);

            foreach (var issue in sanity.Issues)
            {
                // Issue rows take their own state, defect group and quality level rather than the
                // prognosis values; only the date comes from the prognosis.
                AppendCsvRow(
                    sb,
                    "sanityIssue",
                    issue.Severity.ToString(),
                    issue.Code,
                    issue.State.ToString(),
                    prognosis.Date.ToString("O", CultureInfo.InvariantCulture),
                    issue.DefectGroup ?? string.Empty,
                    "",
                    "",
                    "",
                    FormatNullable(issue.SeverityScore),
                    "",
                    issue.QualityLevel.ToString(),
                    issue.Title,
                    issue.Details);
            }
        }

        // Each group row is followed directly by its top-defect rows, so a reader can link defects
        // to the group row above them or through the defectGroup column.
        foreach (var group in explanation.Groups)
        {
            AppendCsvRow(
                sb,
                "defectGroup",
                "",
                "prognosis.defectGroup",
                group.ForecastState.ToString(),
                prognosis.Date.ToString("O", CultureInfo.InvariantCulture),
                group.Group,
                "",
                "",
                Format(group.CurrentSeverity),
                Format(group.ForecastSeverity),
                Format(group.SlopePerDay),
                explanation.QualityLevel.ToString(),
                group.Explanation,
                $"history={group.HistoryCount}; model={group.ModelName}");

            foreach (var top in group.TopDefects)
            {
                // The parameter id column stays empty when the id is null; the route item, weight
                // and exceed values are packed into details because they have no column of their
                // own.
                AppendCsvRow(
                    sb,
                    "topDefect",
                    "",
                    "prognosis.topDefect",
                    top.State.ToString(),
                    prognosis.Date.ToString("O", CultureInfo.InvariantCulture),
                    group.Group,
                    top.DiagnosisParameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    top.Name,
                    "",
                    Format(top.SeverityScore),
                    "",
                    explanation.QualityLevel.ToString(),
                    top.Reason,
                    $"routeItemId={top.RouteItemId}; weight={Format(top.Weight)}; exceed={FormatNullable(top.Exceed)}");
            }
        }

        // Rules come last, one row each, with their score in the forecastSeverity column like the
        // other score-bearing records.
        foreach (var rule in explanation.Rules)
        {
            AppendCsvRow(
                sb,
                "explanationRule",
                rule.Severity.ToString(),
                rule.Code,
                prognosis.State.ToString(),
                prognosis.Date.ToString("O", CultureInfo.InvariantCulture),
                rule.DefectGroup ?? string.Empty,
                "",
                "",
                "",
                FormatNullable(rule.SeverityScore),
                "",
                explanation.QualityLevel.ToString(),
                rule.Title,
                rule.Details);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes the Quality section, with the level, score, reliability and comment as bullets
    /// followed by a numbered table of penalty factors, or a placeholder sentence when quality or
    /// factors are missing.
    /// </summary>
    private static void AppendQualityMarkdown(StringBuilder sb, DiagnosticPrognosisQuality? quality)
    {
        sb.AppendLine("## Quality");
        sb.AppendLine();

        if (quality is null)
        {
            sb.AppendLine("Quality not available.");
            sb.AppendLine();
            return;
        }

        sb.AppendLine($"- Level: **{quality.Level}**");
        sb.AppendLine($"- Score: {Format(quality.Score)}");
        sb.AppendLine($"- Reliable: {quality.IsReliable}");
        sb.AppendLine($"- Comment: {EscapeMarkdownInline(quality.Comment)}");
        sb.AppendLine();

        if (quality.Factors.Count == 0)
        {
            sb.AppendLine("No quality penalties.");
            sb.AppendLine();
            return;
        }

        // The alignment row right-aligns the number and penalty columns with "---:".
        sb.AppendLine("| # | Code | Penalty | Title | Details |");
        sb.AppendLine("|---:|---|---:|---|---|");

        // Row numbers start at 1 and are post-incremented inside the interpolation, so the first
        // factor shows 1.
        var i = 1;
        foreach (var factor in quality.Factors)
        {
            sb.AppendLine(
                $"| {i++} " +
                $"| {EscapeMarkdownCell(factor.Code)} " +
                $"| {Format(factor.Penalty)} " +
                $"| {EscapeMarkdownCell(factor.Title)} " +
                $"| {EscapeMarkdownCell(factor.Details)} |");
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Writes the Sanity-check section, with counts by severity and one table row per issue, or a
    /// placeholder when the check or its issues are absent.
    /// </summary>
    private static void AppendSanityMarkdown(StringBuilder sb, DiagnosticPrognosisSanity? sanity)
    {
        sb.AppendLine("## Sanity-check");
        sb.AppendLine();

        if (sanity is null)
        {
            sb.AppendLine("Sanity-check not available.");
            sb.AppendLine();
            return;
        }

        sb.AppendLine($"- Consistent: {sanity.IsConsistent}");
        // The total and per-severity counts are read from separate properties and are printed as
        // given, without checking them against each other.
        sb.AppendLine($"- Issues: {sanity.Issues.Count}; errors={sanity.ErrorCount}; warnings={sanity.WarningCount}; info={sanity.InfoCount}");
        sb.AppendLine($"- Comment: {EscapeMarkdownInline(sanity.Comment)}");
        sb.AppendLine();

        if (sanity.Issues.Count == 0)
        {
            sb.AppendLine("No sanity-check issues.");
            sb.AppendLine();
            return;
        }

        sb.AppendLine("| # | Severity | Code | State | Quality | Group | Score | Title | Details |");
        sb.AppendLine("|---:|---|---|---|---|---|---:|---|---|");

        var i = 1;
        foreach (var issue in sanity.Issues)
        {
            sb.AppendLine(
                $"| {i++} " +
                $"| {issue.Severity} " +
                $"| {EscapeMarkdownCell(issue.Code)} " +
                $"| {issue.State} " +
                $"| {issue.QualityLevel} " +
                $"| {EscapeMarkdownCell(issue.DefectGroup)} " +
                $"| {FormatNullable(issue.SeverityScore)} " +
                $"| {EscapeMarkdownCell(issue.Title)} " +
                $"| {EscapeMarkdownCell(issue.Details)} |");
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Writes a summary table with one row per defect group, then a second pass that gives each
    /// group with top defects its own subheading and table.
    /// </summary>
    private static void AppendGroupsMarkdown(
        StringBuilder sb,
        IReadOnlyList<DiagnosticPrognosisExplanationGroup> groups)
    {
        sb.AppendLine("## Defect groups");
        sb.AppendLine();

        // With no groups, the top-defects subsection is skipped too, because of this early return.
        if (groups.Count == 0)
        {
            sb.AppendLine("No defect-group prognosis.");
            sb.AppendLine();
            return;
        }

        sb.AppendLine("| # | Group | Current | Forecast | Current score | Forecast score | Slope/day | History | Model | Explanation |");
        sb.AppendLine("|---:|---|---|---|---:|---:|---:|---:|---|---|");

        var i = 1;
        foreach (var group in groups)
        {
            sb.AppendLine(
                $"| {i++} " +
                $"| {EscapeMarkdownCell(group.Group)} " +
                $"| {group.CurrentState} " +
                $"| {group.ForecastState} " +
                $"| {Format(group.CurrentSeverity)} " +
                $"| {Format(group.ForecastSeverity)} " +
                $"| {Format(group.SlopePerDay)} " +
                $"| {group.HistoryCount} " +
                $"| {EscapeMarkdownCell(group.ModelName)} " +
                $"| {EscapeMarkdownCell(group.Explanation)} |");
        }

        sb.AppendLine();

        // This heading is written whenever at least one group exists, even if no group has top
        // defects.
        sb.AppendLine("### Top defects by group");
        sb.AppendLine();

        foreach (var group in groups)
        {
            // Groups without top defects get no subheading, so the subsection lists only groups
            // that have something to show.
            if (group.TopDefects.Count == 0)
            {
                continue;
            }

            sb.AppendLine($"#### {EscapeMarkdownInline(group.Group)}");
            sb.AppendLine();
            sb.AppendLine("| ParameterId | RouteItemId | State | Score | Weight | Exceed | Name | Reason |");
            sb.AppendLine("|---:|---:|---|---:|---:|---:|---|---|");

            foreach (var top in group.TopDefects)
            {
                sb.AppendLine(
                    $"| {top.DiagnosisParameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty} " +
                    $"| {top.RouteItemId} " +
                    $"| {top.State} " +
                    $"| {Format(top.SeverityScore)} " +
                    $"| {Format(top.Weight)} " +
                    $"| {FormatNullable(top.Exceed)} " +
                    $"| {EscapeMarkdownCell(top.Name)} " +
                    $"| {EscapeMarkdownCell(top.Reason)} |");
            }

            sb.AppendLine();
        }
    }

    /// <summary>
    /// Writes the Explanation rules section as a numbered table, or a placeholder sentence when the
    /// list is empty.
    /// </summary>
    private static void AppendRulesMarkdown(
        StringBuilder sb,
        IReadOnlyList<DiagnosticPrognosisExplanationRule> rules)
    {
        sb.AppendLine("## Explanation rules");
        sb.AppendLine();

        if (rules.Count == 0)
        {
            sb.AppendLine("No explanation rules.");
            sb.AppendLine();
            return;
        }

        sb.AppendLine("| # | Severity | Code | Group | Score | Title | Details |");
        sb.AppendLine("|---:|---|---|---|---:|---|---|");

        var i = 1;
        foreach (var rule in rules)
        {
            sb.AppendLine(
                $"| {i++} " +
                $"| {rule.Severity} " +
                $"| {EscapeMarkdownCell(rule.Code)} " +
                $"| {EscapeMarkdownCell(rule.DefectGroup)} " +
                $"| {FormatNullable(rule.SeverityScore)} " +
                $"| {EscapeMarkdownCell(rule.Title)} " +
                $"| {EscapeMarkdownCell(rule.Details)} |");
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Joins the values with commas, with no leading or trailing separator, escaping each value,
    /// and ends the row with AppendLine's newline.
    /// </summary>
    private static void AppendCsvRow(StringBuilder sb, params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            sb.Append(EscapeCsv(values[i]));
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Applies CSV quoting: a value is wrapped in double quotes only when it contains a comma, a
    /// quote or a line break, and any quotes inside are doubled. For example, a"b,c becomes
    /// "a""b,c". Null and empty both give an empty field, so they cannot be told apart in the
    /// output.
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var mustQuote =
            value.Contains(',', StringComparison.Ordinal) ||
            value.Contains('"', StringComparison.Ordinal) ||
            value.Contains('\n', StringComparison.Ordinal) ||
            value.Contains('\r', StringComparison.Ordinal);

        if (!mustQuote)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Flattens a value for use inside a Markdown table cell: line breaks become spaces, and pipes
    /// are backslash-escaped so they do not start a new column. The result is trimmed, and
    /// whitespace-only input gives an empty cell.
    /// </summary>
    private static string EscapeMarkdownCell(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Like EscapeMarkdownCell but leaves pipes alone, since inline bullet and paragraph text is
    /// not split into columns.
    /// </summary>
    private static string EscapeMarkdownInline(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// A null, NaN or infinite value gives an empty string; any other value is formatted by Format.
    /// </summary>
    private static string FormatNullable(double? value)
    {
        return value is { } v && double.IsFinite(v) ? Format(v) : string.Empty;
    }

    /// <summary>
    /// Prints with "G6", which gives at most six significant digits, and uses the invariant culture
    /// so the decimal separator is always a dot. For example, 0.1234567 becomes "0.123457" and
    /// 1234567 becomes "1.23457E+06". Non-finite values print as empty, so they look like missing
    /// values in both reports.
    /// </summary>
    private static string Format(double value)
    {
        if (!double.IsFinite(value))
        {
            return string.Empty;
        }

        return value.ToString("G6", CultureInfo.InvariantCulture);
    }
}

/*
 * Turns a DiagnosticLegacyCoverageReport into text in two forms: a Markdown document with a
 * summary list and a per-parameter table, and a CSV with a header row, one summary row and one row
 * per item. Each public method fills its own StringBuilder and returns the string. The two share
 * small helpers that turn nullable values into empty text. Markdown cells use display names from
 * DiagnosticDiesTerminology and have their free text escaped. CSV fields carry raw enum names and
 * invariant-culture numbers and booleans, and are quoted only when needed.
 */
using System.Globalization;
using System.Text;

namespace Galvotra.Diagnostics;

/// <summary>
/// Exports diagnosis coverage report to Markdown and comma-separated CSV formats.
/// </summary>
public static class DiagnosticLegacyCoverageReportExporter
{
    /// <summary>
    /// Creates a Markdown coverage report.
    /// </summary>
    /// <param name="report">The report to export.</param>
    /// <returns>Markdown-formatted coverage report.</returns>
    public static string ToMarkdown(DiagnosticLegacyCoverageReport report)
    {
        // The null check runs before anything is built, so a caller never receives partial output.
        ArgumentNullException.ThrowIfNull(report);

        var sb = new StringBuilder();
        sb.AppendLine("# ДИЭС: отчет о покрытии переноса ДП");
        sb.AppendLine();

        sb.AppendLine("## Сводка");
        sb.AppendLine();
        // The summary counts are read straight from the report; nothing here recomputes them from
        // Items.
        sb.AppendLine($"- Маршрут расчета: #{report.DiagnosticRouteId}; uid={report.Uid}");
        sb.AppendLine($"- Состояние (диагноз) агрегата: **{DiagnosticDiesTerminology.FaultStateWithCode(report.State)}**");
        sb.AppendLine($"- Архив диагностирования: {DiagnosticDiesTerminology.StoredStatus(report.Stored)}");
        sb.AppendLine($"- Диагностические параметры (ДП): {report.ParameterTotalCount}");
        sb.AppendLine($"- Покрыто: {report.CoveredCount}");
        sb.AppendLine($"- Частично: {report.PartialCount}");
        sb.AppendLine($"- Нет данных: {report.MissingCount}");
        sb.AppendLine($"- Ручной ввод: {report.ManualCount}");
        sb.AppendLine($"- Не поддержано: {report.UnsupportedCount}");
        sb.AppendLine();

        sb.AppendLine("## Диагностические параметры (ДП)");
        sb.AppendLine();

        // With no items, the table header is skipped and a single placeholder line ends the
        // document, so no empty table is emitted.
        if (report.Items.Count == 0)
        {
            sb.AppendLine("ДП отсутствуют.");
            return sb.ToString();
        }

        // The header has 13 columns, matching the 13 alignment markers on the next line and the 13
        // cells written per item; adding a column means changing all three.
        sb.AppendLine("| # | Статус | ДП | Название | Тип обработки | Исходные данные | Статус исходных данных | Статус ДС | Состояние | Значение ДП | Профиль | Коды | Комментарий |");
        // The "---:" markers right-align the row number and parameter id columns.
        sb.AppendLine("|---:|---|---:|---|---|---|---|---|---|---|---|---|---|");

        // Row numbers start at 1 and follow the order of Items, independent of parameter ids.
        var number = 1;
        foreach (var item in report.Items)
        {
            // InputKind and HasValue are interpolated unescaped, while every text that could hold
            // '|' or line breaks goes through EscapeMarkdownCell. Coverage codes are joined with
            // ';' so they stay in one cell.
            sb.AppendLine($"| {number++} | {DiagnosticDiesTerminology.CoverageStatusName(item.Status)} | {FormatNullableInt(item.DiagnosisParameterId)} | {EscapeMarkdownCell(item.DiagnosisParameterName)} | {EscapeMarkdownCell(item.ProcScheme?.ToString())} | {item.InputKind} | {EscapeMarkdownCell(FormatInputStatus(item.InputStatus))} | {EscapeMarkdownCell(FormatStateStatus(item.StateStatus))} | {EscapeMarkdownCell(FormatFaultState(item.State))} | {item.HasValue} | {EscapeMarkdownCell(item.AlgorithmProfile)} | {EscapeMarkdownCell(string.Join(';', item.CoverageCodes))} | {EscapeMarkdownCell(item.Comment)} |");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Creates a comma-separated CSV coverage report.
    /// </summary>
    /// <param name="report">The report to export.</param>
    /// <returns>CSV-formatted coverage report.</returns>
    public static string ToCsv(DiagnosticLegacyCoverageReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var sb = new StringBuilder();
        // There are 25 column names here, and the summary row and each parameter row pass exactly
        // 25 values in the same order; AppendCsvRow writes whatever count it gets without
        // checking.
        AppendCsvRow(sb,
            "recordType",
            "status",
            "diagnosisParameterId",
            "diagnosisParameterName",
            "parameterKind",
            "procScheme",
            "procFlags",
            "routeItemId",
            "tagAddr",
            "inputKind",
            "inputStatus",
            "stateStatus",
            "state",
            "hasValue",
            "hasExplicitLimits",
            "hasLimitScripts",
            "hasMainScripts",
            "hasBoundsScripts",
            "processorName",
            "algorithm",
            "algorithmProfile",
            "algorithmFallback",
            "algorithmUnsupported",
            "coverageCodes",
            "comment");

        // Status is "Covered" only when IsFullyCovered is true, otherwise "Partial". The digest in
        // the comment column reads, for example, "covered=3/5; partial=1; missing=1; manual=0;
        // unsupported=0"; it has no comma, so it is written unquoted.
        AppendCsvRow(sb,
            "summary",
            report.IsFullyCovered ? "Covered" : "Partial",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            report.State.ToString(),
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "",
            "coverage.summary",
            $"covered={report.CoveredCount}/{report.ParameterTotalCount}; partial={report.PartialCount}; missing={report.MissingCount}; manual={report.ManualCount}; unsupported={report.UnsupportedCount}");

        foreach (var item in report.Items)
        {
            // Null values become empty fields. Flags and booleans use the invariant culture, so
            // output does not vary with machine locale. A null Comment is turned into an empty
            // field inside AppendCsvRow.
            AppendCsvRow(sb,
                "parameter",
                item.Status.ToString(),
                FormatNullableInt(item.DiagnosisParameterId),
                item.DiagnosisParameterName ?? "",
                item.ParameterKind?.ToString() ?? "",
                item.ProcScheme?.ToString() ?? "",
                item.ProcFlags?.ToString(CultureInfo.InvariantCulture) ?? "",
                FormatNullableInt(item.RouteItemId),
                item.TagAddr ?? "",
                item.InputKind.ToString(),
                item.InputStatus?.ToString() ?? "",
                item.StateStatus?.ToString() ?? "",
                item.State?.ToString() ?? "",
                item.HasValue.ToString(CultureInfo.InvariantCulture),
                item.HasExplicitLimits.ToString(CultureInfo.InvariantCulture),
                item.HasLimitScripts.ToString(CultureInfo.InvariantCulture),
                item.HasMainScripts.ToString(CultureInfo.InvariantCulture),
                item.HasBoundsScripts.ToString(CultureInfo.InvariantCulture),
                item.ProcessorName ?? "",
                item.Algorithm ?? "",
                item.AlgorithmProfile ?? "",
                item.AlgorithmFallback.ToString(CultureInfo.InvariantCulture),
                item.AlgorithmUnsupported.ToString(CultureInfo.InvariantCulture),
                string.Join(';', item.CoverageCodes),
                item.Comment);
        }

        return sb.ToString();
    }

    /// <summary>
    /// A null status gives an empty cell; otherwise the terminology name is used.
    /// </summary>
    private static string FormatInputStatus(DiagnosticInputStatus? value)
        => value is null ? string.Empty : DiagnosticDiesTerminology.InputStatusName(value.Value);

    private static string FormatStateStatus(DiagnosticStateStatus? value)
        => value is null ? string.Empty : DiagnosticDiesTerminology.StateStatusName(value.Value);

    private static string FormatFaultState(FaultState? value)
        => value is null ? string.Empty : DiagnosticDiesTerminology.FaultStateWithCode(value.Value);

    /// <summary>
    /// Null becomes an empty string; a value is formatted with the invariant culture so the sign
    /// does not depend on locale.
    /// </summary>
    private static string FormatNullableInt(int? value)
        => value?.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Escaping '|' stops a value from splitting into extra columns. CR and LF each become a space,
    /// so "a\r\nb" turns into "a  b" with two spaces and the row stays on one line.
    /// </summary>
    private static string EscapeMarkdownCell(string? value)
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
    /// Fields are comma-separated and null values become empty. The row ends with AppendLine, so
    /// the terminator is Environment.NewLine.
    /// </summary>
    private static void AppendCsvRow(StringBuilder sb, params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            sb.Append(EscapeCsv(values[i] ?? ""));
        }

        sb.AppendLine();
    }

    private static string EscapeCsv(string value)
    {
        // Fields without a comma, quote, CR or LF pass through unchanged.
        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0)
        {
            return value;
        }

        // Other fields are wrapped in quotes with inner quotes doubled, so a"b,c becomes "a""b,c".
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}

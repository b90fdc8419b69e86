/*
 * Turns a legacy-to-Backend parameter map report into text in two forms: a Markdown document and a
 * CSV table. ToMarkdown writes the report's summary counters, then one table row per mapped item,
 * then up to three optional sections: Backend parameters matched by several legacy ones, unmapped
 * Backend parameters, and warnings. ToCsv writes a fixed header and one row per mapped item, with
 * more fields than the Markdown table has. Both exports format numbers with the invariant culture
 * and share the KindName and ConfidenceName labels. Markdown cells pass through Escape, and CSV
 * fields pass through EscapeCsv.
 */
using System.Globalization;
using System.Text;
using Galvotra.Diagnostics;

namespace Galvotra.Diagnostics;

/// <summary>
/// Отчеты по карте legacy ДП Диеса и текущих ДП Backend.
/// </summary>
public static class DiagnosticLegacyParameterMapExporter
{
    public static string ToMarkdown(
        DiagnosticLegacyParameterMapReport report)
    {
        // A null report throws here, before any text is built.
        ArgumentNullException.ThrowIfNull(report);

        var sb = new StringBuilder();
        sb.AppendLine("# ДИЭС: карта соответствия ДП старого ДИЭС и Backend");
        sb.AppendLine();
        // A null unit or diagnosis id is shown as "*".
        sb.AppendLine($"- Агрегат: {Escape(report.UnitId ?? "*")}");
        sb.AppendLine($"- Архив диагностирования: {report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? "*"}");
        sb.AppendLine($"- ДП старого ДИЭС: {report.LegacyParameterCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- ДП Backend: {report.BackendParameterCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Найдено соответствий: {report.MappedCount.ToString(CultureInfo.InvariantCulture)}; уникальных ДП Backend в карте: {report.UniqueBackendMappedCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- ДП старого ДИЭС без соответствия: {report.UnmappedLegacyCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Уверенность: высокая={report.HighConfidenceCount.ToString(CultureInfo.InvariantCulture)}; средняя={report.MediumConfidenceCount.ToString(CultureInfo.InvariantCulture)}; низкая={report.LowConfidenceCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Тип соответствия: прямое={report.DirectMatchCount.ToString(CultureInfo.InvariantCulture)}; производное={report.DerivedMatchCount.ToString(CultureInfo.InvariantCulture)}; диагностическое={report.DiagnosticMatchCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine();

        sb.AppendLine("## Соответствия ДП");
        // The header has fourteen columns, and each item row below must produce exactly fourteen
        // cells in the same order. In the separator row, "---:" right-aligns the numeric columns.
        sb.AppendLine("| Legacy ДП | Опора | Название legacy | Тип обработки | Значение legacy | Уставка legacy | Backend ДП | Название Backend | Значение Backend | Диагноз Backend | Тип соответствия | Уверенность | Причина | Команда проверки |");
        sb.AppendLine("|---:|---:|---|---|---:|---:|---:|---|---:|---|---|---|---|---|");

        foreach (var item in report.Items)
        {
            // Reason and comment share one cell, joined by "; ". Escape only runs on the joined
            // string, so null parts add nothing and the separator still appears.
            sb.AppendLine(
                $"| {item.LegacyParameterId.ToString(CultureInfo.InvariantCulture)} " +
                $"| {FormatNullableInt(item.LegacyPointNo)} " +
                $"| {Escape(item.LegacyName)} " +
                $"| {Escape(item.LegacyProcSchemeName)} " +
                $"| {FormatNullableDouble(item.LegacyValue)} " +
                $"| {FormatNullableDouble(item.LegacyHiLimit)} " +
                $"| {item.BackendParameterId.ToString(CultureInfo.InvariantCulture)} " +
                $"| {Escape(item.BackendName)} " +
                $"| {FormatNullableDouble(item.BackendValue)} " +
                $"| {Escape(DiagnosticDiesTerminology.FaultStateName(item.BackendState))} " +
                $"| {Escape(KindName(item.Kind))} " +
                $"| {Escape(ConfidenceName(item.Confidence))} " +
                $"| {Escape(item.Reason + "; " + item.Comment)} " +
                $"| `{EscapeCode(item.SuggestedBackendOverride)}` |");
        }

        // Groups items by Backend id and keeps only the ids matched more than once. Larger groups
        // come first, and equal sizes are ordered by ascending id. For example, Backend 7 matched
        // by legacy 3 and 5 gives one group of count 2.
        var duplicated = report.Items
            .GroupBy(x => x.BackendParameterId)
            .Where(x => x.Count() > 1)
            .OrderByDescending(x => x.Count())
            .ThenBy(x => x.Key)
            .ToArray();

        if (duplicated.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Несколько legacy ДП на один ДП Backend");
            sb.AppendLine("| Backend ДП | Количество legacy ДП | Legacy ДП | Комментарий |");
            sb.AppendLine("|---:|---:|---|---|");

            foreach (var group in duplicated)
            {
                // Builds the legacy list as "#3 name, #5 name". The whole string is escaped once
                // when it goes into the cell.
                var legacyNames = string.Join(", ", group.Select(x =>
                    "#" + x.LegacyParameterId.ToString(CultureInfo.InvariantCulture) + " " + x.LegacyName));

                sb.AppendLine(
                    $"| {group.Key.ToString(CultureInfo.InvariantCulture)} " +
                    $"| {group.Count().ToString(CultureInfo.InvariantCulture)} " +
                    $"| {Escape(legacyNames)} " +
                    $"| это не полный импорт ДП, а несколько старых ДП, сведенных к одному текущему ДП Backend | ");
            }
        }

        // This section and the warnings section are written only when their lists are non-empty,
        // so an empty report ends after the main table.
        if (report.UnmappedBackendParameters.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## ДП Backend без найденного соответствия");
            sb.AppendLine("| Backend ДП | Название | Процессор | Элемент маршрута | Значение | Диагноз | Причина |");
            sb.AppendLine("|---:|---|---|---:|---:|---|---|");

            foreach (var x in report.UnmappedBackendParameters)
            {
                sb.AppendLine(
                    $"| {x.BackendParameterId.ToString(CultureInfo.InvariantCulture)} " +
                    $"| {Escape(x.Name)} " +
                    $"| {Escape(x.ProcessorName)} " +
                    $"| {x.RouteItemId.ToString(CultureInfo.InvariantCulture)} " +
                    $"| {FormatNullableDouble(x.Value)} " +
                    $"| {Escape(DiagnosticDiesTerminology.FaultStateName(x.State))} " +
                    $"| {Escape(x.Reason)} |");
            }
        }

        if (report.Warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Предупреждения");
            foreach (var warning in report.Warnings)
                sb.AppendLine("- " + Escape(warning));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Produces one header row and one row per item. Both use WriteCsvRow, so each field is escaped
    /// independently.
    /// </summary>
    public static string ToCsv(
        DiagnosticLegacyParameterMapReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var sb = new StringBuilder();

        // The twenty-two header names fix the column order. The argument order in the item loop
        // below must match them one for one.
        WriteCsvRow(
            sb,
            "legacyParameterId",
            "legacyPointNo",
            "legacyName",
            "legacyProcScheme",
            "legacyValue",
            "legacyHiLimit",
            "legacyStrength",
            "backendParameterId",
            "backendName",
            "backendProcessor",
            "backendRouteItemId",
            "backendValue",
            "backendState",
            "backendExceed",
            "backendSeverityScore",
            "mapKind",
            "confidence",
            "score",
            "reason",
            "suggestedLegacyOverride",
            "suggestedBackendOverride",
            "comment");

        foreach (var x in report.Items)
        {
            // Scores use G6, so 0.8333333 is written as 0.833333. Other doubles go through
            // FormatNullableDouble, and nulls become empty fields.
            WriteCsvRow(
                sb,
                x.LegacyParameterId.ToString(CultureInfo.InvariantCulture),
                FormatNullableInt(x.LegacyPointNo),
                x.LegacyName ?? string.Empty,
                x.LegacyProcSchemeName,
                FormatNullableDouble(x.LegacyValue),
                FormatNullableDouble(x.LegacyHiLimit),
                FormatNullableDouble(x.LegacyStrength),
                x.BackendParameterId.ToString(CultureInfo.InvariantCulture),
                x.BackendName ?? string.Empty,
                x.BackendProcessorName ?? string.Empty,
                x.BackendRouteItemId.ToString(CultureInfo.InvariantCulture),
                FormatNullableDouble(x.BackendValue),
                DiagnosticDiesTerminology.FaultStateName(x.BackendState),
                FormatNullableDouble(x.BackendExceed),
                FormatNullableDouble(x.BackendSeverityScore),
                KindName(x.Kind),
                ConfidenceName(x.Confidence),
                x.Score.ToString("G6", CultureInfo.InvariantCulture),
                x.Reason,
                x.SuggestedLegacyOverride,
                x.SuggestedBackendOverride,
                x.Comment);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Values outside the three named kinds get the "unknown" label instead of throwing.
    /// </summary>
    public static string KindName(
        LegacyBackendParameterMapKind kind)
    {
        return kind switch
        {
            LegacyBackendParameterMapKind.Direct => "прямое",
            LegacyBackendParameterMapKind.Derived => "производное",
            LegacyBackendParameterMapKind.Diagnostic => "диагностическое",
            _ => "неизвестно"
        };
    }

    /// <summary>
    /// Any value that is neither High nor Medium, including an undefined one, is labelled low.
    /// </summary>
    public static string ConfidenceName(
        LegacyBackendParameterMapConfidence confidence)
    {
        return confidence switch
        {
            LegacyBackendParameterMapConfidence.High => "высокая",
            LegacyBackendParameterMapConfidence.Medium => "средняя",
            _ => "низкая"
        };
    }

    /// <summary>
    /// A null value becomes an empty string, which leaves the table cell or CSV field blank.
    /// </summary>
    private static string FormatNullableInt(
        int? value)
    {
        return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// G9 keeps at most nine significant digits, so 0.1234567891 becomes 0.123456789. The invariant
    /// culture keeps the decimal point from clashing with CSV commas.
    /// </summary>
    private static string FormatNullableDouble(
        double? value)
    {
        return value?.ToString("G9", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Pipes are escaped so they do not split Markdown table cells, and CR and LF become spaces so
    /// each row stays on one line. For example, "a|b\nc" becomes "a\|b c". Null is treated as
    /// empty.
    /// </summary>
    private static string Escape(
        string text)
    {
        return (text ?? string.Empty)
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// A backtick would close the inline code span early, so it is replaced with an apostrophe.
    /// </summary>
    private static string EscapeCode(
        string text)
    {
        return (text ?? string.Empty)
            .Replace("`", "'", StringComparison.Ordinal);
    }

    /// <summary>
    /// Commas go only between fields, and each row ends with the platform newline.
    /// </summary>
    private static void WriteCsvRow(
        StringBuilder sb,
        params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            if (i > 0)
                sb.Append(',');

            sb.Append(EscapeCsv(values[i]));
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Needs a non-null value, because Contains is called on it directly; callers coalesce the
    /// nullable name fields to empty first. A field is quoted only if it holds a comma, a quote, CR
    /// or LF.
    /// </summary>
    private static string EscapeCsv(
        string value)
    {
        if (!value.Contains(',') &&
            !value.Contains('"') &&
            !value.Contains('\n') &&
            !value.Contains('\r'))
        {
            return value;
        }

        // Embedded quotes are doubled inside the wrapping quotes, so a"b,c becomes "a""b,c".
        return "\"" +
               value.Replace("\"", "\"\"", StringComparison.Ordinal) +
               "\"";
    }
}

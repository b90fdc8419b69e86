/*
 * Renders a legacy limit-sensitivity report as text in two forms. The Markdown form has a header
 * summary, an optional variable table, a candidate table and an optional warnings list. The CSV
 * form has one row per candidate. Both forms share the private helpers, so numbers use invariant
 * culture with G9 precision and null values become empty cells.
 */
using System.Globalization;
using System.Text;

namespace Galvotra.Diagnostics;

public static class DiagnosticLegacyLimitSensitivityExporter
{
    public static string ToMarkdown(DiagnosticLegacyLimitSensitivityReport report)
    {
        StringBuilder sb = new();
        sb.AppendLine("# ДИЭС: анализ чувствительности уставок ДП");
        sb.AppendLine();
        // A null unit id or a null selected diagnosis id is shown as "*" rather than left blank.
        sb.AppendLine($"- Агрегат: {report.UnitId ?? "*"}");
        sb.AppendLine($"- Архив диагностирования: {report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? "*"}");
        sb.AppendLine($"- Диагностические параметры (ДП): {report.ParameterCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Диагностические состояния (ДС): {report.StateCount.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"- Кандидаты по уставкам: {report.Candidates.Count.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine();

        // The variable section is skipped when the summary is empty, but the candidate table
        // header is always written, even with zero candidates.
        if (report.VariableSummary.Count > 0)
        {
            sb.AppendLine("## Переменные в формулах уставок ДП");
            sb.AppendLine("| Переменная | ДП в справочнике | Примеры |");
            sb.AppendLine("|---|---:|---|");
            foreach (var variable in report.VariableSummary)
                sb.AppendLine($"| {Escape(variable.Variable)} | {variable.ReferenceParameterCount.ToString(CultureInfo.InvariantCulture)} | {Escape(string.Join("; ", variable.ExampleScripts))} |");
            sb.AppendLine();
        }

        sb.AppendLine("## Кандидаты для проверки изменения уставки");
        sb.AppendLine("| ДП | Опора | Название | Тип обработки | Значение ДП | Уставка | Сила | Диагностический признак | Переменные | Команда проверки |");
        sb.AppendLine("|---:|---:|---|---|---:|---:|---:|---|---|---|");
        foreach (var candidate in report.Candidates)
        {
            // Pipe characters in text cells are escaped so they don't split columns, and the
            // override command goes inside backticks as inline code. A null point number gives an
            // empty cell.
            sb.AppendLine($"| {candidate.ParameterId.ToString(CultureInfo.InvariantCulture)} | {candidate.PointNo?.ToString(CultureInfo.InvariantCulture) ?? ""} | {Escape(candidate.Name)} | {Escape(candidate.ProcSchemeName)} | {Format(candidate.Value)} | {Format(candidate.HiLimit)} | {Format(candidate.HiRatio)} | {DiagnosticDiesTerminology.BoolName(candidate.IsExceeded)} | {Escape(string.Join(", ", candidate.ScriptVariables))} | `{Escape(candidate.SuggestedBackendOverride)}` |");
        }

        if (report.Warnings.Count > 0)
        {
            // The blank line is needed because the candidate table ends without one. Warning text
            // is written as is, without pipe escaping.
            sb.AppendLine();
            sb.AppendLine("## Предупреждения");
            foreach (var warning in report.Warnings) sb.AppendLine($"- {warning}");
        }

        return sb.ToString();
    }

    public static string ToCsv(DiagnosticLegacyLimitSensitivityReport report)
    {
        StringBuilder sb = new();
        // The column order here must match the argument order of the Join below. Invariant-culture
        // numbers never use a comma as the decimal separator, so they never clash with the
        // delimiter.
        sb.AppendLine("parameterId,name,scheme,pointNo,targetNo,value,loLimit,hiLimit,hiRatio,distanceToHi,isExceeded,isNearLimit,variables,suggestedOverride,comment");
        foreach (var candidate in report.Candidates)
        {
            sb.AppendLine(string.Join(',',
                candidate.ParameterId.ToString(CultureInfo.InvariantCulture),
                Csv(candidate.Name),
                Csv(candidate.ProcSchemeName),
                candidate.PointNo?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                candidate.TargetNo?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                Format(candidate.Value),
                Format(candidate.LoLimit),
                Format(candidate.HiLimit),
                Format(candidate.HiRatio),
                Format(candidate.DistanceToHi),
                candidate.IsExceeded.ToString(CultureInfo.InvariantCulture),
                candidate.IsNearLimit.ToString(CultureInfo.InvariantCulture),
                Csv(string.Join(';', candidate.ScriptVariables)),
                Csv(candidate.SuggestedBackendOverride),
                Csv(candidate.Comment)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// G9 keeps up to nine significant digits, so 0.1234567891 becomes "0.123456789". A null value
    /// gives an empty string.
    /// </summary>
    private static string Format(double? value) => value?.ToString("G9", CultureInfo.InvariantCulture) ?? string.Empty;
    /// <summary>
    /// Only the pipe is escaped, and null becomes an empty string.
    /// </summary>
    private static string Escape(string value) => (value ?? string.Empty).Replace("|", "\\|");

    private static string Csv(string value)
    {
        value ??= string.Empty;
        // A field that contains a comma, a quote or a line break is quoted, and its inner quotes
        // are doubled, so a"b,c becomes "a""b,c".
        return value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}

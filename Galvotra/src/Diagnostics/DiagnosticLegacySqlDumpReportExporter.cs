/*
 * Turns one DiagnosticLegacySqlDumpReport into text: a Markdown report and several CSV exports,
 * each built in its own StringBuilder and returned as a string. The public methods only read the
 * report and share private helpers, so numbers and dates use invariant culture, doubles use G9 and
 * null values become empty cells. Markdown cells go through Escape so that pipes and line breaks
 * cannot split a table row. CSV fields go through AppendCsvRow, which quotes any field containing
 * a comma, quote or line break.
 */
namespace Galvotra.Diagnostics;

using System.Globalization;
using System.Text;

public static class DiagnosticLegacySqlDumpReportExporter
{
    /// <summary>
    /// Sections come in a fixed order: a header, dictionary counts, an optional selected diagnosis,
    /// two scheme tables, acoustics, the latest ДП (at most 200 rows), the latest ДС (at most 120
    /// rows) and warnings. The cap and the warnings section are the only parts whose shape depends
    /// on the data.
    /// </summary>
    public static string ToMarkdown(DiagnosticLegacySqlDumpReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var sb = new StringBuilder();
        sb.AppendLine("# ДИЭС: отчет по дампу БД");
        sb.AppendLine();
        // A null source, unit or diagnosis id prints as "*" rather than an empty value.
        sb.AppendLine($"Источник: {report.SourcePath ?? "*"}");
        sb.AppendLine($"Агрегат: {report.UnitId ?? "*"}");
        sb.AppendLine($"Архив диагностирования: {report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture) ?? "*"}");
        sb.AppendLine();

        sb.AppendLine("## Справочники");
        sb.AppendLine($"- Справочник диагностических параметров: {report.Dictionaries.ReferenceParameterCount}");
        sb.AppendLine($"- Справочник неисправностей: {report.Dictionaries.ReferenceStateCount}");
        sb.AppendLine($"- Справочник подшипников: {report.Dictionaries.BearingCount}");
        sb.AppendLine($"- Типы подшипников: {report.Dictionaries.BearingTypeCount}");
        sb.AppendLine($"- Фирмы подшипников: {report.Dictionaries.BearingFirmCount}");
        sb.AppendLine($"- Подшипники конфигураций: {report.Dictionaries.ConfigBearingCount}");
        sb.AppendLine($"- Агрегаты: {report.Dictionaries.UnitCount}");
        sb.AppendLine($"- Элементы маршрутов: {report.Dictionaries.RouteItemCount}");
        sb.AppendLine($"- Акустические данные: {report.Dictionaries.AcousticCount}");
        sb.AppendLine($"- Архив диагностирования: {report.Dictionaries.DiagnosisCount}");
        sb.AppendLine($"- ДП: {report.Dictionaries.DParamCount}");
        sb.AppendLine($"- ДС: {report.Dictionaries.DStateCount}");
        sb.AppendLine();

        // When no diagnosis is selected, the whole section is skipped, heading included.
        if (report.SelectedDiagnosis is not null)
        {
            LegacyDiesDumpDiagnosisSummary summary = report.SelectedDiagnosis;
            sb.AppendLine("## Выбранный диагноз");
            sb.AppendLine($"- Идентификатор архива: {summary.Did}");
            sb.AppendLine($"- Агрегат: {summary.UnitId} / {summary.UnitName}");
            sb.AppendLine($"- Дата постановки диагноза: {FormatDate(summary.DiagnosisDate)}");
            sb.AppendLine($"- Fo: {FormatDouble(summary.SpinFrequency)}");
            sb.AppendLine($"- ДП: {summary.ParameterCount}");
            sb.AppendLine($"- ДС: {summary.StateCount}");
            sb.AppendLine();
        }

        sb.AppendLine("## ДП последнего диагноза по типам обработки");
        AppendSchemeTable(sb, report.LatestDParamSchemeSummary);

        sb.AppendLine();
        sb.AppendLine("## Справочник ДП по типам обработки");
        AppendSchemeTable(sb, report.ReferenceParameterSchemeSummary);

        sb.AppendLine();
        sb.AppendLine("## Акустические данные");
        sb.AppendLine("| Type | Mode | Direction | Units | Band | UpperFreq | Count | Packed | From | Till |");
        sb.AppendLine("|---|---|---|---|---|---:|---:|---:|---|---|");
        foreach (LegacyDiesDumpAcousticSummary item in report.AcousticSummary)
        {
            // A null UpperFrequency becomes an empty cell; every text cell is escaped so a stray
            // pipe cannot shift the columns.
            sb.AppendLine($"| {Escape(item.TypeName)} | {Escape(item.ModeName)} | {Escape(item.DirectionName)} | {Escape(item.UnitsName)} | {Escape(item.LowHighName)} | {item.UpperFrequency?.ToString(CultureInfo.InvariantCulture) ?? ""} | {item.Count} | {item.PackedCount} | {FormatDate(item.From)} | {FormatDate(item.Till)} |");
        }

        sb.AppendLine();
        sb.AppendLine("## ДП последнего диагноза");
        sb.AppendLine("| DpId | Pt | Target | Name | Scheme | Value | Lo | Hi | Block | CalcInfo |");
        sb.AppendLine("|---:|---:|---:|---|---|---:|---:|---:|---|---|");
        // Only the first 200 parameters are listed, and CalculationInfo is cut to 80 characters to
        // keep rows readable.
        foreach (LegacyDiesDumpDiagnosisParameter item in report.LatestDParams.Take(200))
        {
            sb.AppendLine($"| {item.DpId} | {item.PointNo?.ToString(CultureInfo.InvariantCulture) ?? ""} | {item.TargetNo?.ToString(CultureInfo.InvariantCulture) ?? ""} | {Escape(item.Name)} | {Escape(item.ProcSchemeName)} | {FormatDouble(item.Value)} | {FormatDouble(item.LoLimit)} | {FormatDouble(item.HiLimit)} | {Escape(item.BlockName)} | {Escape(Truncate(item.CalculationInfo, 80))} |");
        }
        // The overflow row reports how many rows were left out: 250 parameters print 200 rows and
        // then "ещё 50 строк".
        if (report.LatestDParams.Count > 200)
        {
            // The empty cells keep this row at the same ten columns as the header.
            sb.AppendLine($"| ... | | | ещё {report.LatestDParams.Count - 200} строк | | | | | | |");
        }

        sb.AppendLine();
        sb.AppendLine("## ДС последнего диагноза");
        sb.AppendLine("| ДС | Название | Блок | Целевой элемент | Вероятность дефекта | Сила дефекта |");
        sb.AppendLine("|---:|---|---|---|---:|---:|");
        // The same capping applies here at 120 rows, so 130 states print 120 rows and then "ещё 10
        // строк".
        foreach (LegacyDiesDumpDiagnosisState item in report.LatestDStates.Take(120))
        {
            sb.AppendLine($"| {item.DsId} | {Escape(item.Name)} | {Escape(item.BlockName)} | {Escape(item.TargetDescription)} | {FormatDouble(item.Probability)} | {FormatDouble(item.Strength)} |");
        }
        if (report.LatestDStates.Count > 120)
        {
            sb.AppendLine($"| ... | ещё {report.LatestDStates.Count - 120} строк | | | | |");
        }

        if (report.Warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Предупреждения");
            foreach (string warning in report.Warnings)
            {
                sb.AppendLine($"- {warning}");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds one combined table whose kind column ("dparam", "dstate" or "rdiagparam") says which
    /// columns a row fills. Each row passes all twelve values, with null for columns that do not
    /// apply, so the fields stay aligned with the header. Unlike the Markdown report, no rows are
    /// capped here.
    /// </summary>
    public static string ToCsv(DiagnosticLegacySqlDumpReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("kind,id,name,procScheme,pointNo,targetNo,value,loLimit,hiLimit,probability,strength,comment");

        foreach (LegacyDiesDumpDiagnosisParameter item in report.LatestDParams)
        {
            AppendCsvRow(sb,
                "dparam",
                item.DpId.ToString(CultureInfo.InvariantCulture),
                item.Name,
                item.ProcSchemeName,
                item.PointNo?.ToString(CultureInfo.InvariantCulture),
                item.TargetNo?.ToString(CultureInfo.InvariantCulture),
                FormatDouble(item.Value),
                FormatDouble(item.LoLimit),
                FormatDouble(item.HiLimit),
                null,
                null,
                item.CalculationInfo);
        }

        foreach (LegacyDiesDumpDiagnosisState item in report.LatestDStates)
        {
            AppendCsvRow(sb,
                "dstate",
                item.DsId.ToString(CultureInfo.InvariantCulture),
                item.Name,
                null,
                null,
                null,
                null,
                null,
                null,
                FormatDouble(item.Probability),
                FormatDouble(item.Strength),
                item.TargetDescription);
        }

        // Reference parameters have no measured value, so their script fields are packed into one
        // semicolon-separated comment; AppendCsvRow quotes it if any script contains a comma,
        // quote or line break.
        foreach (LegacyDiesDumpReferenceParameter item in report.ReferenceParameters)
        {
            AppendCsvRow(sb,
                "rdiagparam",
                item.DpId.ToString(CultureInfo.InvariantCulture),
                item.Name,
                item.ProcSchemeName,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                $"flags={item.ProcFlags}; main={item.MainScript}; hi={item.HiLimitScript}; lo={item.LoLimitScript}; algorithm={item.Algorithm}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes one row per reference parameter with sixteen fields in header order; numeric fields
    /// are formatted with invariant culture so decimal separators cannot collide with the comma
    /// delimiter.
    /// </summary>
    public static string ToReferenceParametersCsv(DiagnosticLegacySqlDumpReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("dpid,name,targetType,procScheme,procSchemeName,procFlags,hiLimitScript,loLimitScript,subScript,mainScript,algorithm,leftBoundScript,rightBoundScript,gearMeshFrequencyScript,model,polynomialPower");
        foreach (LegacyDiesDumpReferenceParameter item in report.ReferenceParameters)
        {
            AppendCsvRow(sb,
                item.DpId.ToString(CultureInfo.InvariantCulture),
                item.Name,
                item.TargetType.ToString(CultureInfo.InvariantCulture),
                item.ProcScheme.ToString(CultureInfo.InvariantCulture),
                item.ProcSchemeName,
                item.ProcFlags.ToString(CultureInfo.InvariantCulture),
                item.HiLimitScript,
                item.LoLimitScript,
                item.SubScript,
                item.MainScript,
                item.Algorithm,
                item.LeftBoundScript,
                item.RightBoundScript,
                item.GearMeshFrequencyScript,
                item.Model.ToString(CultureInfo.InvariantCulture),
                item.PolynomialPower.ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes one row per reference state. A null Enabled becomes an empty field rather than a
    /// value.
    /// </summary>
    public static string ToReferenceStatesCsv(DiagnosticLegacySqlDumpReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("dsid,scopeId,name,targetClassId,targetIndex,enabled,jobs,cfg");
        foreach (LegacyDiesDumpReferenceState item in report.ReferenceStates)
        {
            AppendCsvRow(sb,
                item.DsId.ToString(CultureInfo.InvariantCulture),
                item.ScopeId.ToString(CultureInfo.InvariantCulture),
                item.Name,
                item.TargetClassId.ToString(CultureInfo.InvariantCulture),
                item.TargetIndex.ToString(CultureInfo.InvariantCulture),
                item.Enabled?.ToString(),
                item.Jobs,
                item.Config);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes each numeric code next to its display name, so the codes can be read even where the
    /// names are missing. Null codes and dates become empty fields.
    /// </summary>
    public static string ToAcousticsCsv(DiagnosticLegacySqlDumpReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("unitId,type,typeName,mode,modeName,direction,directionName,units,unitsName,lowHigh,lowHighName,upperFrequency,count,packedCount,from,till");
        foreach (LegacyDiesDumpAcousticSummary item in report.AcousticSummary)
        {
            AppendCsvRow(sb,
                item.UnitId,
                item.Type?.ToString(CultureInfo.InvariantCulture),
                item.TypeName,
                item.Mode?.ToString(CultureInfo.InvariantCulture),
                item.ModeName,
                item.Direction?.ToString(CultureInfo.InvariantCulture),
                item.DirectionName,
                item.Units?.ToString(CultureInfo.InvariantCulture),
                item.UnitsName,
                item.LowHigh?.ToString(CultureInfo.InvariantCulture),
                item.LowHighName,
                item.UpperFrequency?.ToString(CultureInfo.InvariantCulture),
                item.Count.ToString(CultureInfo.InvariantCulture),
                item.PackedCount.ToString(CultureInfo.InvariantCulture),
                FormatDate(item.From),
                FormatDate(item.Till));
        }
        return sb.ToString();
    }

    public static string ToTableCountsCsv(DiagnosticLegacySqlDumpReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("table,count");
        // Sorting by table name gives the same row order on every run, whatever order the
        // dictionary enumerates in.
        foreach (KeyValuePair<string, int> item in report.TableCounts.OrderBy(static x => x.Key))
        {
            AppendCsvRow(sb, item.Key, item.Value.ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes a three-column Markdown table whose alignment row right-aligns ProcScheme and Count.
    /// An empty list still writes the header and alignment rows.
    /// </summary>
    private static void AppendSchemeTable(StringBuilder sb, IReadOnlyList<LegacyDiesDumpProcSchemeSummary> items)
    {
        sb.AppendLine("| ProcScheme | Name | Count |");
        sb.AppendLine("|---:|---|---:|");
        foreach (LegacyDiesDumpProcSchemeSummary item in items)
        {
            sb.AppendLine($"| {item.ProcScheme?.ToString(CultureInfo.InvariantCulture) ?? ""} | {Escape(item.ProcSchemeName)} | {item.Count} |");
        }
    }

    /// <summary>
    /// Null becomes empty, a pipe becomes "\|" so Markdown does not treat it as a cell border, and
    /// CR and LF each become a space, so "a\r\nb" becomes "a  b".
    /// </summary>
    private static string Escape(string? value) => (value ?? string.Empty)
        .Replace("|", "\\|", StringComparison.Ordinal)
        .Replace("\r", " ", StringComparison.Ordinal)
        .Replace("\n", " ", StringComparison.Ordinal);

    /// <summary>
    /// Keeps maxLength - 1 characters and appends an ellipsis, so the result is exactly maxLength
    /// long: a 100-character text with a limit of 80 becomes 79 characters plus "…". Null comes
    /// back as empty, and Math.Max keeps a limit of 0 from producing a negative range.
    /// </summary>
    private static string Truncate(string? value, int maxLength)
        => string.IsNullOrEmpty(value) || value.Length <= maxLength ? value ?? string.Empty : value[..Math.Max(0, maxLength - 1)] + "…";

    /// <summary>
    /// Uses a 24-hour clock with invariant culture and no time-zone suffix; null gives an empty
    /// string.
    /// </summary>
    private static string FormatDate(DateTime? value) => value?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// G9 keeps up to nine significant digits and switches to exponent form for large values: 0.1
    /// gives "0.1", while 1234567890.5 gives "1.23456789E+09". Invariant culture always writes a
    /// dot as the decimal separator.
    /// </summary>
    private static string FormatDouble(double? value) => value?.ToString("G9", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Writes one CSV line from the given fields in order and ends it with AppendLine. A null field
    /// becomes an empty field.
    /// </summary>
    private static void AppendCsvRow(StringBuilder sb, params string?[] values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            // The separator goes before every field except the first, so a row has no trailing
            // comma.
            if (i > 0)
                sb.Append(',');
            string value = values[i] ?? string.Empty;
            // A field is quoted only when it contains a comma, a double quote, CR or LF. Inside
            // quotes each quote is doubled, so say "5" mm becomes "say ""5"" mm". Leading and
            // trailing spaces are kept without quoting.
            if (value.Contains(',', StringComparison.Ordinal) ||
                value.Contains('"', StringComparison.Ordinal) ||
                value.Contains('\n', StringComparison.Ordinal) ||
                value.Contains('\r', StringComparison.Ordinal))
            {
                sb.Append('"').Append(value.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
            }
            else
            {
                sb.Append(value);
            }
        }
        sb.AppendLine();
    }
}

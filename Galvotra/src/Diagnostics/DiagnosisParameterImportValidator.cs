/*
 * Checks a legacy export in two passes, merged into one report. The first pass looks at the raw
 * parameters for unknown kinds, missing processors and unknown processor schemes. The second runs
 * the batch overload on the batch built from the export. The batch checks cover the uid, an empty
 * parameter list, id positivity and uniqueness, names, limit order, and whether each binding names
 * a known parameter and a positive route. Findings are collected, never thrown, and are not
 * deduplicated.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Checks a legacy export, or the batch built from it, before import or a dry run.
/// </summary>
public static class DiagnosisParameterImportValidator
{
    public static DiagnosisParameterImportValidationReport Validate(LegacyDiesDiagnosisParameterExport export)
    {
        ArgumentNullException.ThrowIfNull(export);
        var issues = new List<DiagnosisParameterImportIssue>();
        // A null parameter list is treated as empty.
        foreach (var parameter in export.Parameters ?? [])
        {
            // A blank kind is not reported; only a non-blank kind that does not parse is.
            if (!string.IsNullOrWhiteSpace(parameter.Kind) && !LegacyDiesDiagnosisParameterImporter.TryParseKind(parameter.Kind, out _))
                issues.Add(Warning("legacy.parameter.kind.unknown", $"Неизвестный вид параметра '{parameter.Kind}'.", parameter.Id, "kind"));
            if (parameter.Processor is null)
                issues.Add(Warning("legacy.parameter.processor.missing", "У параметра нет процессора.", parameter.Id, "processor"));
            else if (!Enum.IsDefined((LegacyProcScheme)parameter.Processor.ProcScheme))
                issues.Add(Warning("legacy.processor.procScheme.unknown", $"Неизвестная схема процессора {parameter.Processor.ProcScheme}.", parameter.Id, "processor.procScheme"));
        }

        // The batch is built and checked even when the first pass found problems; its issues come
        // after the legacy ones.
        issues.AddRange(Validate(LegacyDiesDiagnosisParameterImporter.BuildBatch(export)).Issues);
        return new DiagnosisParameterImportValidationReport(issues);
    }

    public static DiagnosisParameterImportValidationReport Validate(DiagnosisParameterImportBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var issues = new List<DiagnosisParameterImportIssue>();
        if (batch.Uid <= 0)
            issues.Add(Warning("import.uid.invalid", $"Uid агрегата не положителен: {batch.Uid}.", null, "uid"));
        if (batch.Parameters.Count == 0)
            issues.Add(Warning("import.parameters.empty", "В выгрузке нет параметров.", null, "parameters"));

        // Only positive, first-seen ids enter the set. For ids 3, 3, 0 the set ends as {3}: the
        // second 3 is a duplicate error and 0 is an invalid error. Bindings are checked against
        // this set, so a binding to an invalid id is reported as unknown as well.
        var ids = new HashSet<int>();
        foreach (var parameter in batch.Parameters)
        {
            if (parameter.Id <= 0)
                issues.Add(Error("import.parameter.id.invalid", $"Id параметра не положителен: {parameter.Id}.", parameter.Id, "id"));
            else if (!ids.Add(parameter.Id))
                issues.Add(Error("import.parameter.id.duplicate", $"Id параметра {parameter.Id} повторяется.", parameter.Id, "id"));
            if (string.IsNullOrWhiteSpace(parameter.Name))
                issues.Add(Error("import.parameter.name.required", "Не указано имя параметра.", parameter.Id, "name"));
            // Inverted limits are only a warning, so they leave the report valid.
            if (parameter.LoLimit > parameter.HiLimit)
                issues.Add(Warning("import.parameter.limits.inverted", $"Нижний порог {parameter.LoLimit} выше верхнего {parameter.HiLimit}.", parameter.Id, "loLimit"));
        }

        foreach (var binding in batch.Bindings)
        {
            if (!ids.Contains(binding.DiagnosisParameterId))
                issues.Add(Error("import.binding.parameter.unknown", $"Привязка ссылается на неизвестный параметр {binding.DiagnosisParameterId}.", binding.DiagnosisParameterId, "bindings.diagnosisParameterId"));
            if (binding.DiagnosticRouteId <= 0)
                issues.Add(Error("import.binding.route.invalid", $"Маршрут диагностики привязки не положителен: {binding.DiagnosticRouteId}.", binding.DiagnosisParameterId, "bindings.diagnosticRouteId"));
        }

        return new DiagnosisParameterImportValidationReport(issues);
    }

    /// <summary>
    /// Error issues are the ones that make IsValid false; Warning issues do not.
    /// </summary>
    private static DiagnosisParameterImportIssue Error(string code, string message, int? id, string field)
        => new(DiagnosisParameterImportIssueSeverity.Error, code, message, id, field);

    private static DiagnosisParameterImportIssue Warning(string code, string message, int? id, string field)
        => new(DiagnosisParameterImportIssueSeverity.Warning, code, message, id, field);
}

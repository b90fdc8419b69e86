/*
 * Builds a unit model report from a SQL dump report, which is either parsed from JSON or passed in
 * directly. It orders the dump's diagnosis parameters and states and matches each parameter to a
 * reference parameter, either by id or by normalized name plus processing scheme. The result then
 * goes through a chain of builders, where each step takes the output of the steps before it,
 * ending in gaps. Summaries by processing scheme, input kind, route and variable are computed from
 * the parameters that remain. A mismatch between the requested and the selected unit or diagnosis
 * only adds a warning.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Galvotra.Diagnostics;

/// <summary>
/// Builds a neutral unit model from an existing SQL dump report.
/// </summary>
public static partial class DiagnosticLegacyUnitModelSyncAnalyzer
{
    /// <summary>
    /// Rejects null or blank text before parsing. Parsing uses web defaults with case-insensitive
    /// property names. Text that is not valid JSON fails inside the serializer, before Analyze is
    /// reached.
    /// </summary>
    public static DiagnosticLegacyUnitModelSyncReport AnalyzeJson(string json, DiagnosticLegacyUnitModelSyncOptions options = null)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("JSON отчёта dump пустой.", nameof(json));

        // A JSON document whose root is the literal null deserializes to null, so the coalesce
        // turns it into an explicit InvalidOperationException.
        DiagnosticLegacySqlDumpReport report = JsonSerializer.Deserialize<DiagnosticLegacySqlDumpReport>(
            json,
            new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                PropertyNameCaseInsensitive = true
            }) ?? throw new InvalidOperationException("JSON не содержит DiagnosticLegacySqlDumpReport.");

        return Analyze(report, options);
    }

    /// <summary>
    /// Keeps the unit and diagnosis already chosen in the dump report. The requested ones in the
    /// options only produce warnings, and the options otherwise only cap how many parameters are
    /// kept.
    /// </summary>
    public static DiagnosticLegacyUnitModelSyncReport Analyze(DiagnosticLegacySqlDumpReport report, DiagnosticLegacyUnitModelSyncOptions options = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        // When no options are given, a default instance is used, so the option reads below never
        // dereference null.
        options ??= new DiagnosticLegacyUnitModelSyncOptions(null, null, 500);

        // Copies the report's warnings so that adding to this list does not change the input
        // report.
        List<string> warnings = new(report.Warnings);
        string selectedUnitId = report.UnitId;
        // The requested unit is not re-selected here; a different unit needs a new dump report, so
        // only a warning is added.
        if (!string.IsNullOrWhiteSpace(options.UnitId) && !SameText(options.UnitId, selectedUnitId))
            warnings.Add($"Запрошен агрегат '{options.UnitId}', но dump report уже выбран для агрегата '{selectedUnitId ?? "*"}'. Для другой модели сначала сформируйте dump report с нужным --unit.");
        // Warns only when both ids are present and differ; if either side is missing, nothing is
        // compared.
        if (options.DiagnosisId.HasValue && report.SelectedDiagnosisId.HasValue && options.DiagnosisId.Value != report.SelectedDiagnosisId.Value)
            warnings.Add($"Запрошен архив диагностирования {options.DiagnosisId.Value.ToString(CultureInfo.InvariantCulture)}, но dump report уже выбран для архива {report.SelectedDiagnosisId.Value.ToString(CultureInfo.InvariantCulture)}. Для другой даты сначала сформируйте dump report с нужным --diagnosis-id.");
        if (!report.SelectedDiagnosisId.HasValue)
            warnings.Add("В dump report не выбран архив диагностирования; модель агрегата будет неполной.");
        if (report.LatestDParams.Count == 0)
            warnings.Add("В выбранном архиве диагностирования нет ДП.");
        if (report.RouteItems.Count == 0)
            warnings.Add("Для выбранного агрегата нет routeitems: нельзя проверить доступность входных акустических функций.");

        // When several reference parameters share a DpId, the first one in the report's order
        // wins.
        Dictionary<int, LegacyDiesDumpReferenceParameter> referenceById = report.ReferenceParameters
            .GroupBy(x => x.DpId)
            .ToDictionary(x => x.Key, x => x.First());
        // Entries whose normalized name or processing scheme is blank are dropped. All other
        // entries sharing a signature are kept together in one array, so the signature lookup can
        // see ambiguity.
        Dictionary<(string Name, string Pst), LegacyDiesDumpReferenceParameter[]> referenceBySignature = report.ReferenceParameters
            .Select(x => (Key: (Name: NormalizeParameterNameForReference(x.Name), Pst: Normalize(x.ProcSchemeName)), Value: x))
            .Where(x => !string.IsNullOrWhiteSpace(x.Key.Name) && !string.IsNullOrWhiteSpace(x.Key.Pst))
            .GroupBy(x => x.Key)
            .ToDictionary(x => x.Key, x => x.Select(v => v.Value).ToArray());

        // Entries with no point or target number sort last because they map to int.MaxValue. The
        // cap is raised to at least one, so a ParameterTopCount of 0 or −5 still keeps one
        // parameter. Parameters beyond the cap are left out of the model, yet later counts still
        // use the full LatestDParams.Count.
        LegacyUnitModelParameterItem[] parameters = report.LatestDParams
            .OrderBy(x => x.PointNo ?? int.MaxValue)
            .ThenBy(x => x.TargetNo ?? int.MaxValue)
            .ThenBy(x => x.DpId)
            .Take(Math.Max(1, options.ParameterTopCount))
            .Select(x => BuildParameterItem(report, x, FindReferenceMatch(x, referenceById, referenceBySignature)))
            .ToArray();

        // Orders states strongest first, then by probability, then by id. Missing strength or
        // probability maps to double.MinValue and sorts last. No states are dropped.
        LegacyUnitModelStateItem[] states = report.LatestDStates
            .OrderByDescending(x => x.Strength ?? double.MinValue)
            .ThenByDescending(x => x.Probability ?? double.MinValue)
            .ThenBy(x => x.DsId)
            .Select(x => new LegacyUnitModelStateItem(x.DsId, x.Name, x.BlockNo, x.BlockName, x.TargetDescription, x.Probability, x.Strength, BuildStateInclusionReason(report, x)))
            .ToArray();
        IReadOnlyList<LegacyUnitModelStateBindingItem> stateBindings = BuildStateBindings(report, parameters, states);
        // Only bindings whose match kind starts with "конфигурация" count as selected; every other
        // binding counts as unconfigured.
        int selectedStateCount = stateBindings.Count(x => x.MatchKind.StartsWith("конфигурация", StringComparison.OrdinalIgnoreCase));
        int unconfiguredParameterCount = stateBindings.Count - selectedStateCount;
        IReadOnlyList<LegacyUnitModelServiceFrequencyParameterItem> serviceFrequencies = BuildServiceFrequencyParameters(parameters, stateBindings);
        // Service-frequency parameters are removed here, so the dependency chain and every summary
        // below see only modelParameters. Bindings, gaps and the config hash still use the full
        // parameters array.
        LegacyUnitModelParameterItem[] modelParameters = ExcludeServiceFrequencyParameters(parameters, serviceFrequencies);
        // Each of the following builders takes the output of the ones before it, so they must run
        // in this order.
        IReadOnlyList<LegacyUnitModelUserDependencyItem> userDependencies = BuildUserDependencies(modelParameters);
        IReadOnlyList<LegacyUnitModelLegacyContextImpactItem> legacyContextImpacts = BuildLegacyContextImpactItems(userDependencies, modelParameters);
        IReadOnlyList<LegacyUnitModelUserFormulaRoleItem> userFormulaRoles = BuildUserFormulaRoleItems(userDependencies, modelParameters);
        IReadOnlyList<LegacyUnitModelUserThresholdComparePlanItem> userThresholdComparePlans = BuildUserThresholdComparePlanItems(userDependencies, userFormulaRoles, modelParameters);
        IReadOnlyList<LegacyUnitModelUserThresholdCompareEvalItem> userThresholdCompareEvaluations = BuildUserThresholdCompareEvalItems(userThresholdComparePlans);
        IReadOnlyList<LegacyUnitModelUserStateComparePlanItem> userStateComparePlans = BuildUserStateComparePlanItems(userThresholdComparePlans);
        IReadOnlyList<LegacyUnitModelUserStateToDsImpactItem> userStateToDsImpacts = BuildUserStateToDsImpactItems(
            userStateComparePlans,
            stateBindings);
        IReadOnlyList<LegacyUnitModelDsStatePlanItem> dsStatePlans = BuildDsStatePlanItems(userStateToDsImpacts);
        IReadOnlyList<LegacyUnitModelDiagnosisResultPlanItem> diagnosisResultPlans = BuildDiagnosisResultPlanItems(dsStatePlans);
        // The last argument counts parameters that are neither selected nor service frequencies,
        // floored at zero. For example, 120 parameters with 30 selected and 10 service frequencies
        // gives 80.
        IReadOnlyList<LegacyUnitModelBindingGapItem> gaps = BuildBindingGaps(
            parameters,
            stateBindings,
            serviceFrequencies,
            Math.Max(0, report.LatestDParams.Count - selectedStateCount - serviceFrequencies.Count));

        // Groups by processing scheme and counts the parameters in each support status. Largest
        // groups come first, with ties broken by scheme name.
        LegacyUnitModelProcessorSummary[] processors = modelParameters
            .GroupBy(x => x.ProcSchemeName)
            .Select(g => new LegacyUnitModelProcessorSummary(
                g.Key,
                g.Count(),
                g.Count(x => x.SupportStatus == LegacyUnitModelSupportStatus.Supported),
                g.Count(x => x.SupportStatus == LegacyUnitModelSupportStatus.Conditional),
                g.Count(x => x.SupportStatus == LegacyUnitModelSupportStatus.Unsupported)))
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.ProcSchemeName)
            .ToArray();

        // Each input kind appears once with its parameter count, and BuildInputSummary adds the
        // report-level context for it.
        LegacyUnitModelInputSummary[] inputs = modelParameters
            .GroupBy(x => x.RequiredInputKind)
            .Select(g => BuildInputSummary(report, g.Key, g.Count()))
            .OrderByDescending(x => x.ParameterCount)
            .ThenBy(x => x.RequiredInputKind)
            .ToArray();

        // The anonymous-type key compares by value, so route items that are identical in all seven
        // fields merge into one summary. Each summary carries its total and its enabled count.
        LegacyUnitModelRouteSummary[] routes = report.RouteItems
            .GroupBy(x => new { x.PointNo, x.TypeName, x.ModeName, x.DirectionName, x.UnitsName, x.LowHighName, x.UpperFrequency })
            .Select(g => new LegacyUnitModelRouteSummary(
                g.Key.PointNo,
                g.Key.TypeName,
                g.Key.ModeName,
                g.Key.DirectionName,
                g.Key.UnitsName,
                g.Key.LowHighName,
                g.Key.UpperFrequency,
                g.Count(),
                g.Count(x => x.Enabled)))
            .OrderBy(x => x.PointNo ?? int.MaxValue)
            .ThenBy(x => x.TypeName)
            .ThenBy(x => x.DirectionName)
            .ThenBy(x => x.UpperFrequency ?? int.MaxValue)
            .ToArray();

        // Variable names are grouped case-insensitively, so the first spelling seen becomes the
        // group key. Each summary counts distinct parameter ids and lists up to five distinct "#id
        // name" labels.
        LegacyUnitModelVariableSummary[] variables = modelParameters
            .SelectMany(p => p.Variables.Select(v => new { Variable = v, Parameter = p }))
            .GroupBy(x => x.Variable, StringComparer.OrdinalIgnoreCase)
            .Select(g => new LegacyUnitModelVariableSummary(
                g.Key,
                g.Select(x => x.Parameter.ParameterId).Distinct().Count(),
                g.Select(x => "#" + x.Parameter.ParameterId.ToString(CultureInfo.InvariantCulture) + " " + x.Parameter.Name).Distinct().Take(5).ToArray()))
            .OrderByDescending(x => x.ParameterCount)
            .ThenBy(x => x.Variable)
            .ToArray();

        // The hash takes the full parameters array, including service-frequency entries, rather
        // than modelParameters.
        string configHash = BuildConfigHash(report, parameters, states, routes, stateBindings);
        // Uses the selected diagnosis's unit name first, then the name of the first listed unit
        // whose id matches the selected unit.
        string unitName = report.SelectedDiagnosis?.UnitName ?? report.Units.FirstOrDefault(x => SameText(x.UnitId, selectedUnitId))?.UnitName;
        // With no unit selected, every history entry counts. Otherwise an entry counts if it
        // matches the unit id or the resolved unit name.
        int diagnosisCount = selectedUnitId == null
            ? report.DiagnosisHistory.Count
            : report.DiagnosisHistory.Count(x => SameText(x.UnitId, selectedUnitId) || SameText(x.UnitName, unitName));

        // selectedStateCount fills two consecutive constructor slots.
        return new DiagnosticLegacyUnitModelSyncReport(
            report.SourcePath,
            options.UnitId,
            options.DiagnosisId,
            selectedUnitId,
            unitName,
            report.Dictionaries.UnitCount,
            report.SelectedDiagnosisId,
            report.SelectedDiagnosis?.DiagnosisDate,
            diagnosisCount,
            report.ReferenceParameters.Count,
            report.ReferenceStates.Count,
            report.RouteItems.Count,
            report.RouteItems.Count(x => x.Enabled),
            report.AcousticSummary.Sum(x => x.Count),
            report.LatestDParams.Count,
            report.LatestDStates.Count,
            selectedStateCount,
            selectedStateCount,
            unconfiguredParameterCount,
            configHash,
            processors,
            inputs,
            routes,
            variables,
            parameters,
            states,
            stateBindings,
            serviceFrequencies,
            userDependencies,
            legacyContextImpacts,
            userFormulaRoles,
            userThresholdComparePlans,
            userThresholdCompareEvaluations,
            userStateComparePlans,
            userStateToDsImpacts,
            dsStatePlans,
            diagnosisResultPlans,
            gaps,
            warnings);
    }

    /// <summary>
    /// The reference may be null when no match was found, so its fields are read with
    /// null-conditional access. The required input kind comes from the processing scheme, and the
    /// route-item and acoustic-record counts for that kind decide both availability and the input
    /// comment.
    /// </summary>
    private static LegacyUnitModelParameterItem BuildParameterItem(DiagnosticLegacySqlDumpReport report, LegacyDiesDumpDiagnosisParameter parameter, ReferenceMatch referenceMatch)
    {
        LegacyDiesDumpReferenceParameter reference = referenceMatch.Parameter;
        string requiredInputKind = RequiredInputKind(parameter.ProcSchemeName);
        int routeCount = CountRouteItemsForInput(report.RouteItems, requiredInputKind);
        int acousticCount = CountAcousticRecordsForInput(report.AcousticSummary, requiredInputKind);
        bool available = IsInputAvailable(requiredInputKind, routeCount, acousticCount);
        string comment = BuildInputComment(requiredInputKind, routeCount, acousticCount);
        LegacyUnitModelSupportStatus status = SupportStatus(parameter.ProcSchemeName, reference);

        string[] formulaFragments = ExtractFormulaFragments(reference).ToArray();
        string[] variables = ExtractVariables(reference).ToArray();
        return new LegacyUnitModelParameterItem(
            parameter.DpId,
            parameter.Name,
            parameter.ProcSchemeName,
            parameter.PointNo,
            parameter.BlockName,
            parameter.TargetNo,
            parameter.Value,
            parameter.HiLimit,
            requiredInputKind,
            status,
            reference?.DpId,
            reference?.Name,
            referenceMatch.Kind,
            available,
            comment,
            variables,
            BuildParameterInclusionReason(report, parameter),
            BuildSupportComment(parameter, reference, referenceMatch.Kind, requiredInputKind, comment, status, variables),
            formulaFragments,
            ExtractFormulaRoleFragments(reference).ToArray());
    }

    /// <summary>
    /// Uses the report's selected diagnosis id when present, else the parameter's own Did. A report
    /// with no unit is shown as "*", and a parameter with no point number is labelled as having
    /// none.
    /// </summary>
    private static string BuildParameterInclusionReason(DiagnosticLegacySqlDumpReport report, LegacyDiesDumpDiagnosisParameter parameter)
    {
        string diagnosisId = report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture)
            ?? parameter.Did.ToString(CultureInfo.InvariantCulture);
        string unitId = report.UnitId ?? "*";
        string point = parameter.PointNo.HasValue
            ? "опора " + parameter.PointNo.Value.ToString(CultureInfo.InvariantCulture)
            : "без опоры";
        return $"ДП попал в модель потому что он есть в архиве диагностирования {diagnosisId} выбранного агрегата {unitId}; {point}; тип обработки {parameter.ProcSchemeName}.";
    }

    /// <summary>
    /// Follows the same rules as the parameter reason: the selected diagnosis id, else the state's
    /// own Did, and "*" when the report has no unit.
    /// </summary>
    private static string BuildStateInclusionReason(DiagnosticLegacySqlDumpReport report, LegacyDiesDumpDiagnosisState state)
    {
        string diagnosisId = report.SelectedDiagnosisId?.ToString(CultureInfo.InvariantCulture)
            ?? state.Did.ToString(CultureInfo.InvariantCulture);
        string unitId = report.UnitId ?? "*";
        return $"ДС попало в модель потому что оно есть в архиве диагностирования {diagnosisId} выбранного агрегата {unitId}.";
    }
}

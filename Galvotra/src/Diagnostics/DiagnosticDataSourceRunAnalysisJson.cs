/*
 * Turns a diagnose-db/diagnose-nats result JSON into a DiagnosticDataSourceRunAnalysis of
 * identifiers, counters and a sorted list of issues. The string overload parses the text and hands
 * the node to Analyze(JsonNode), which finds the route, plan, input set, result, trace and
 * algorithm report sections. It takes each counter from the first source that has it: a summary or
 * trace number, else a count over the detailed arrays. The Add*Issues helpers then turn zero
 * totals, non-ready inputs, non-calculated states and flagged algorithms into issues. Every
 * property lookup goes through one case-insensitive reader, and unreadable values fall back to
 * defaults rather than throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvotra.Diagnostics;

/// <summary>
/// Детерминированный анализ DataSource/JSON-отчета о запуске diagnose-db/diagnose-nats.
///
/// Класс не обращается к базе, NATS или нижним адаптерам. Он объясняет уже полученный JSON-результат:
/// какие параметры запланированы, какие входы удалось прочитать, где есть ручные/неподдержанные данные,
/// какие алгоритмы сработали.
/// </summary>
public static class DiagnosticDataSourceRunAnalysisJson
{
    /// <summary>
    /// Rejects null, empty and whitespace text before parsing, so every caller gets a
    /// JsonException. Malformed JSON makes JsonNode.Parse throw, and that exception is not caught
    /// here.
    /// </summary>
    public static DiagnosticDataSourceRunAnalysis Analyze(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new JsonException("JSON результата diagnose-db/diagnose-nats пустой.");
        }

        // Parse returns null for the literal text "null", which is turned into a JsonException
        // here instead of being passed on as a null node.
        var root = JsonNode.Parse(json) ?? throw new JsonException("JSON результата diagnose-db/diagnose-nats не содержит данных.");
        return Analyze(root);
    }

    /// <summary>
    /// Only the root must be a JSON object, because AsObject throws for arrays and scalar values.
    /// Every other section is optional: a missing or wrongly typed section reads as null, and
    /// everything read from it falls back to defaults or zero counts.
    /// </summary>
    public static DiagnosticDataSourceRunAnalysis Analyze(JsonNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        var root = node.AsObject();
        var result = ReadObject(root, "result");
        var route = ReadObject(root, "route");
        var measureRoute = ReadObject(route, "measureRoute");
        var parameterPlan = ReadObject(root, "parameterPlan");
        var inputSet = ReadObject(root, "inputSet");

        var summary = ReadObject(result, "summary");
        // Trace, algorithm report and states are looked up under "result" first and then at the
        // root, so both layouts of the report are accepted.
        var trace = ReadObject(result, "calculationTrace") ?? ReadObject(root, "calculationTrace");
        var algorithmReport = ReadObject(result, "algorithmReport") ?? ReadObject(root, "algorithmReport");
        var states = ReadArray(result, "states") ?? ReadArray(root, "states");
        var inputs = ReadArray(inputSet, "bindings");
        var parameters = ReadArray(parameterPlan, "parameters");
        var usages = ReadArray(algorithmReport, "usages");

        // Each identifier is the first readable value in a chain, for example uid = route.uid,
        // else trace.uid, else root.uid, else 0. The route id follows the same chain, but reads
        // "diagnosticRouteId" from the trace and the root.
        var uid = ReadInt(route, "uid", ReadInt(trace, "uid", ReadInt(root, "uid", 0)));
        var routeId = ReadInt(route, "id", ReadInt(trace, "diagnosticRouteId", ReadInt(root, "diagnosticRouteId", 0)));
        var parameterFaultState = ReadEnum(result, "state", FaultState.None);
        var stored = ReadBool(root, "stored", false);

        // A present items array wins even when it is empty: route.items = [] gives 0, and the
        // trace or summary count is not consulted.
        var routeItemCount = ReadArray(route, "items")?.Count ?? ReadInt(trace, "routeItemCount", ReadInt(summary, "diagnosticRouteItemCount", 0));
        var measureRouteItemCount = ReadArray(measureRoute, "items")?.Count ?? ReadInt(trace, "measureRouteItemCount", ReadInt(summary, "measureRouteItemCount", 0));

        // A missing "enabled" flag, or one that cannot be read, counts the parameter as enabled.
        // Without a parameters array, the enabled count defaults to the total, so three parameters
        // with no trace value give three enabled.
        var parameterTotalCount = parameters?.Count ?? ReadInt(trace, "parameterTotalCount", ReadInt(algorithmReport, "parameterCount", 0));
        var parameterEnabledCount = parameters is null
            ? ReadInt(trace, "parameterEnabledCount", parameterTotalCount)
            : parameters.OfType<JsonObject>().Count(x => ReadBool(x, "enabled", true));

        // Input and state totals prefer the summary over the trace and the detailed arrays. If
        // summary.inputTotalCount is 5 and only 3 bindings exist, the total is 5.
        var inputTotalCount = ReadInt(summary, "inputTotalCount", ReadInt(trace, "inputTotalCount", inputs?.Count ?? 0));
        var inputReadyCount = ReadInt(summary, "inputReadyCount", ReadInt(trace, "inputReadyCount", CountBindings(inputs, DiagnosticInputStatus.Ready)));
        // The missing, manual, unsupported and unresolved input counts skip the trace. They come
        // only from the summary, or from counting bindings whose status matches exactly.
        var inputMissingCount = ReadInt(summary, "inputMissingCount", CountBindings(inputs, DiagnosticInputStatus.MissingData));
        var inputManualCount = ReadInt(summary, "inputManualCount", CountBindings(inputs, DiagnosticInputStatus.ManualInputRequired));
        var inputUnsupportedCount = ReadInt(summary, "inputUnsupportedCount", CountBindings(inputs, DiagnosticInputStatus.Unsupported));
        var inputUnresolvedCount = ReadInt(summary, "inputUnresolvedCount", CountBindings(inputs, DiagnosticInputStatus.UnresolvedRouteItem));

        var stateTotalCount = ReadInt(summary, "stateTotalCount", ReadInt(trace, "stateTotalCount", states?.Count ?? 0));
        var stateCalculatedCount = ReadInt(summary, "stateCalculatedCount", ReadInt(trace, "stateCalculatedCount", CountStates(states, DiagnosticStateStatus.Calculated)));
        var stateMissingCount = ReadInt(summary, "stateMissingCount", ReadInt(trace, "stateMissingCount", CountStates(states, DiagnosticStateStatus.MissingData)));
        var stateManualCount = ReadInt(summary, "stateManualCount", ReadInt(trace, "stateManualCount", CountStates(states, DiagnosticStateStatus.ManualInputRequired)));
        var stateUnsupportedCount = ReadInt(summary, "stateUnsupportedCount", ReadInt(trace, "stateUnsupportedCount", CountStates(states, DiagnosticStateStatus.Unsupported)));
        // The unresolved state count, like the input status counts, is read from the summary or
        // counted from states, never from the trace.
        var stateUnresolvedCount = ReadInt(summary, "stateUnresolvedCount", CountStates(states, DiagnosticStateStatus.UnresolvedRouteItem));

        // Algorithm counters reverse the priority: trace first, then the algorithm report, then
        // counting usages whose isFallback or isUnsupported flag is true.
        var algorithmFallbackCount = ReadInt(trace, "algorithmFallbackCount", ReadInt(algorithmReport, "fallbackCount", CountAlgorithmUsages(usages, "isFallback")));
        var algorithmUnsupportedCount = ReadInt(trace, "algorithmUnsupportedCount", ReadInt(algorithmReport, "unsupportedCount", CountAlgorithmUsages(usages, "isUnsupported")));

        // The helpers append to this list in a fixed order (parameters, inputs, states,
        // algorithms, storage). That order survives only among issues the sort below treats as
        // equal.
        var issues = new List<DiagnosticDataSourceRunAnalysisIssue>();

        AddParameterIssues(parameterTotalCount, parameterEnabledCount, parameters, issues);
        AddInputIssues(inputTotalCount, inputs, issues);
        AddStateIssues(stateTotalCount, stateMissingCount, states, issues);
        AddAlgorithmIssues(algorithmUnsupportedCount, usages, issues);

        // A missing "stored" flag counts as false, so this Info issue also appears when the report
        // does not say anything about storage.
        if (!stored)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Info,
                "datasource.storage.notStored",
                "Результат не был сохранен в историю диагностики. Для --no-store это ожидаемо.",
                "dataSource.storage"));
        }

        // Sorts by severity, highest enum value first, then by parameter id and route item id,
        // then by code. A missing id sorts as int.MaxValue, so a Warning for parameter 7 comes
        // before a Warning without a parameter. Because LINQ ordering is stable, issues that tie
        // on all four keys keep their insertion order.
        var normalized = issues
            .OrderByDescending(x => x.Severity)
            .ThenBy(x => x.DiagnosisParameterId ?? int.MaxValue)
            .ThenBy(x => x.RouteItemId ?? int.MaxValue)
            .ThenBy(x => x.Code, StringComparer.Ordinal)
            .ToArray();

        return new DiagnosticDataSourceRunAnalysis(
            uid,
            routeId,
            parameterFaultState,
            stored,
            routeItemCount,
            measureRouteItemCount,
            parameterTotalCount,
            parameterEnabledCount,
            inputTotalCount,
            inputReadyCount,
            inputMissingCount,
            inputManualCount,
            inputUnsupportedCount,
            inputUnresolvedCount,
            stateTotalCount,
            stateCalculatedCount,
            stateMissingCount,
            stateManualCount,
            stateUnsupportedCount,
            stateUnresolvedCount,
            algorithmFallbackCount,
            algorithmUnsupportedCount,
            normalized);
    }

    /// <summary>
    /// With zero parameters, only the "none" warning is reported and the other checks are skipped.
    /// A zero enabled count does not stop the check for unknown input kinds.
    /// </summary>
    private static void AddParameterIssues(int totalCount, int enabledCount, JsonArray? parameters, List<DiagnosticDataSourceRunAnalysisIssue> issues)
    {
        if (totalCount == 0)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.parameter.none",
                "Источник данных не вернул диагностические параметры для маршрута.",
                "dataSource.parameterPlan",
                Field: "Parameters"));
            return;
        }

        if (enabledCount == 0)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.parameter.noEnabled",
                "Все диагностические параметры отключены.",
                "dataSource.parameterPlan",
                Field: "Enabled"));
        }

        if (parameters is not null)
        {
            // Compares processor.inputKind with "Unknown" case-sensitively and adds at most one
            // issue, however many parameters match.
            var unknownInput = parameters.OfType<JsonObject>().Any(x =>
            {
                var processor = ReadObject(x, "processor");
                return ReadString(processor, "inputKind") == "Unknown";
            });

            if (unknownInput)
            {
                issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                    DiagnosisParameterImportIssueSeverity.Warning,
                    "datasource.parameter.unknownInput",
                    "Есть параметры с нераспознанным типом входа.",
                    "dataSource.parameterPlan",
                    Field: "Unknown"));
            }
        }
    }

    /// <summary>
    /// The total can come from the summary while bindings is null. In that case only the zero-total
    /// check can fire, and no issue is reported per binding.
    /// </summary>
    private static void AddInputIssues(int inputTotal, JsonArray? bindings, List<DiagnosticDataSourceRunAnalysisIssue> issues)
    {
        if (inputTotal == 0)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.input.none",
                "Источник данных не сформировал входы диагностики.",
                "dataSource.inputSet"));
            return;
        }

        foreach (var binding in (bindings?.OfType<JsonObject>()) ?? [])
        {
            // A binding without a readable status is treated as Ready and skipped.
            var status = ReadEnum(binding, "status", DiagnosticInputStatus.Ready);
            if (status == DiagnosticInputStatus.Ready)
            {
                continue;
            }

            var routeItem = ReadObject(binding, "routeItem");
            var inputKind = ReadEnum(binding, "kind", ProcessorInputKind.Unknown);

            // Unsupported and UnresolvedRouteItem become Error, and any other non-ready status
            // becomes Warning. A status outside the four named ones gets the code
            // "datasource.input.info". The message is the binding's comment or else the status
            // name, and Field holds the input kind name, which is "Unknown" when kind is missing.
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                status is DiagnosticInputStatus.Unsupported or DiagnosticInputStatus.UnresolvedRouteItem
                    ? DiagnosisParameterImportIssueSeverity.Error
                    : DiagnosisParameterImportIssueSeverity.Warning,
                status switch
                {
                    DiagnosticInputStatus.MissingData => "datasource.input.missing",
                    DiagnosticInputStatus.ManualInputRequired => "datasource.input.manual",
                    DiagnosticInputStatus.Unsupported => "datasource.input.unsupported",
                    DiagnosticInputStatus.UnresolvedRouteItem => "datasource.input.unresolved",
                    _ => "datasource.input.info"
                },
                ReadString(binding, "comment") ?? status.ToString(),
                "dataSource.inputSet",
                RouteItemId: ReadNullableInt(routeItem, "id"),
                TagAddr: ReadString(routeItem, "tagAddr"),
                Field: inputKind.ToString()));
        }
    }

    /// <summary>
    /// Follows the input logic: a zero total returns early, and each state whose status is not
    /// Calculated becomes one issue, Error for Unsupported or UnresolvedRouteItem and Warning
    /// otherwise. A state without a readable status counts as Calculated.
    /// </summary>
    private static void AddStateIssues(int stateTotal, int stateMissingCount, JsonArray? states, List<DiagnosticDataSourceRunAnalysisIssue> issues)
    {
        if (stateTotal == 0)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.state.none",
                "Расчет не сформировал диагностические состояния.",
                "dataSource.result"));
            return;
        }

        foreach (var item in (states?.OfType<JsonObject>()) ?? [])
        {
            var status = ReadEnum(item, "status", DiagnosticStateStatus.Calculated);
            if (status == DiagnosticStateStatus.Calculated)
            {
                continue;
            }

            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                status is DiagnosticStateStatus.Unsupported or DiagnosticStateStatus.UnresolvedRouteItem
                    ? DiagnosisParameterImportIssueSeverity.Error
                    : DiagnosisParameterImportIssueSeverity.Warning,
                status switch
                {
                    DiagnosticStateStatus.MissingData => "datasource.state.missing",
                    DiagnosticStateStatus.ManualInputRequired => "datasource.state.manual",
                    DiagnosticStateStatus.Unsupported => "datasource.state.unsupported",
                    DiagnosticStateStatus.UnresolvedRouteItem => "datasource.state.unresolved",
                    _ => "datasource.state.info"
                },
                ReadString(item, "comment") ?? status.ToString(),
                "dataSource.states",
                DiagnosisParameterId: ReadNullableInt(item, "diagnosisParameterId"),
                DiagnosisParameterName: ReadString(item, "diagnosisParameterName"),
                RouteItemId: ReadNullableInt(item, "routeItemId"),
                TagAddr: ReadString(item, "tagAddr"),
                Field: status.ToString()));
        }

        // Covers a summary or trace that reports missing states while the detailed states array is
        // absent or empty. For example, stateMissingCount = 2 with states = [] adds this single
        // warning.
        if (stateMissingCount > 0 && (states is null || states.Count == 0))
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.state.missing.inferred",
                "Сводка сообщает о missing-состояниях, но детальные states отсутствуют.",
                "dataSource.summary"));
        }
    }

    /// <summary>
    /// Each usage that is flagged produces one issue. When both isUnsupported and isFallback are
    /// true, the unsupported Error wins and no separate fallback issue is added.
    /// </summary>
    private static void AddAlgorithmIssues(int unsupportedCount, JsonArray? usages, List<DiagnosticDataSourceRunAnalysisIssue> issues)
    {
        foreach (var usage in (usages?.OfType<JsonObject>()) ?? [])
        {
            var unsupported = ReadBool(usage, "isUnsupported", false);
            var fallback = ReadBool(usage, "isFallback", false);

            if (!unsupported && !fallback)
            {
                continue;
            }

            // Missing profile, value or resolution strings are left empty in the comment, for
            // example "profile=; value=Speed; resolution=Exact".
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                unsupported ? DiagnosisParameterImportIssueSeverity.Error : DiagnosisParameterImportIssueSeverity.Warning,
                unsupported ? "datasource.algorithm.unsupported" : "datasource.algorithm.fallback",
                ReadString(usage, "comment") ?? (unsupported ? "Алгоритм не поддержан." : "Использован fallback алгоритма."),
                "dataSource.algorithmReport",
                DiagnosisParameterId: ReadNullableInt(usage, "diagnosisParameterId"),
                DiagnosisParameterName: ReadString(usage, "parameterName"),
                Field: ReadString(usage, "rawAlgorithm"),
                Comment: $"profile={ReadString(usage, "profileKind")}; value={ReadString(usage, "valueName")}; resolution={ReadString(usage, "resolution")}"));
        }

        // When counts show unsupported algorithms but no usages array has any entries, one Error
        // issue is added that carries the number instead of detail.
        if (unsupportedCount > 0 && (usages is null || usages.Count == 0))
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Error,
                "datasource.algorithm.unsupported.inferred",
                $"Trace сообщает о неподдержанных алгоритмах: {unsupportedCount}.",
                "dataSource.trace"));
        }
    }

    /// <summary>
    /// Counting uses the same defaults as the issue pass, so bindings without a readable status
    /// count as Ready and states without one count as Calculated.
    /// </summary>
    private static int CountBindings(JsonArray? bindings, DiagnosticInputStatus status)
    {
        if (bindings is null)
        {
            return 0;
        }

        return bindings.OfType<JsonObject>().Count(x => ReadEnum(x, "status", DiagnosticInputStatus.Ready) == status);
    }

    private static int CountStates(JsonArray? states, DiagnosticStateStatus status)
    {
        if (states is null)
        {
            return 0;
        }

        return states.OfType<JsonObject>().Count(x => ReadEnum(x, "status", DiagnosticStateStatus.Calculated) == status);
    }

    /// <summary>
    /// flagName is read as a bool on each usage, and a missing or unreadable flag counts as false.
    /// </summary>
    private static int CountAlgorithmUsages(JsonArray? usages, string flagName)
    {
        if (usages is null)
        {
            return 0;
        }

        return usages.OfType<JsonObject>().Count(x => ReadBool(x, flagName, false));
    }

    /// <summary>
    /// A property that exists but holds another JSON kind, such as an array where an object is
    /// expected, reads as null.
    /// </summary>
    private static JsonObject? ReadObject(JsonObject? obj, string name)
    {
        return TryGetPropertyIgnoreCase(obj, name, out var node) ? node as JsonObject : null;
    }

    private static JsonArray? ReadArray(JsonObject? obj, string name)
    {
        return TryGetPropertyIgnoreCase(obj, name, out var node) ? node as JsonArray : null;
    }

    /// <summary>
    /// Missing properties, JSON null and any value that the shared transport options cannot
    /// deserialize to int all give the fallback. This is what lets the chained fallbacks in Analyze
    /// move on to the next source.
    /// </summary>
    private static int ReadInt(JsonObject? obj, string name, int fallback)
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var node) || node is null)
        {
            return fallback;
        }

        try
        {
            return node.Deserialize<int>(DiagnosticTransportJson.Options);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns null in every case where the value is absent or unreadable, so issues leave the id
    /// empty rather than failing.
    /// </summary>
    private static int? ReadNullableInt(JsonObject? obj, string name)
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var node) || node is null)
        {
            return null;
        }

        try
        {
            return node.Deserialize<int?>(DiagnosticTransportJson.Options);
        }
        catch
        {
            return null;
        }
    }

    private static bool ReadBool(JsonObject? obj, string name, bool fallback)
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var node) || node is null)
        {
            return fallback;
        }

        try
        {
            return node.Deserialize<bool>(DiagnosticTransportJson.Options);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns null for a missing property, a JSON null or a value that does not deserialize to a
    /// string under the transport options.
    /// </summary>
    private static string? ReadString(JsonObject? obj, string name)
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var node) || node is null)
        {
            return null;
        }

        try
        {
            return node.Deserialize<string?>(DiagnosticTransportJson.Options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries three readings in turn and swallows each failure: the transport options' own enum
    /// handling, then a case-insensitive name match on a string, then an integer that is a defined
    /// member. If none of them succeeds, the fallback is returned.
    /// </summary>
    private static TEnum ReadEnum<TEnum>(JsonObject? obj, string name, TEnum fallback)
        where TEnum : struct, Enum
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var node) || node is null)
        {
            return fallback;
        }

        try
        {
            return node.Deserialize<TEnum>(DiagnosticTransportJson.Options);
        }
        catch
        {
        }

        // GetValue<string?> throws for numbers, objects and arrays, and the catch moves on to the
        // integer attempt.
        try
        {
            var text = node.GetValue<string?>();
            if (!string.IsNullOrWhiteSpace(text) && Enum.TryParse<TEnum>(text, ignoreCase: true, out var parsedText))
            {
                return parsedText;
            }
        }
        catch
        {
        }

        // Only defined numeric values are accepted, so an integer outside the enum gives the
        // fallback instead of an unnamed enum value.
        try
        {
            var value = node.GetValue<int>();
            if (Enum.IsDefined(typeof(TEnum), value))
            {
                return (TEnum)Enum.ToObject(typeof(TEnum), value);
            }
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// Scans the properties in document order and returns the first key that matches ignoring case.
    /// If both "Result" and "result" exist, the one written first is used. It returns true even
    /// when the value is JSON null, so each reader checks the node for null itself.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonObject? obj, string name, out JsonNode? value)
    {
        value = null;

        if (obj is null)
        {
            return false;
        }

        foreach (var pair in obj)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }

        return false;
    }
}

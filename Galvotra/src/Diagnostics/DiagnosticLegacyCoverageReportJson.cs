/*
 * Turns the JSON result of a diagnose-db/diagnose-nats run into a legacy coverage report, taking
 * either raw text or an already parsed node. It finds the result, route, parameterPlan,
 * calculationTrace and algorithmReport sections and flattens the parameter tree. For each
 * parameter it matches a trace item, a state and an algorithm usage by id, then by name. Each item
 * gets a list of coverage codes and then a status derived from those codes and the same inputs, so
 * codes must be built before the status. Every property read is case-insensitive and falls back to
 * null or a default instead of throwing on absent or ill-typed values.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvotra.Diagnostics;

/// <summary>
/// Stateless, so it can be called concurrently; the only shared data is the
/// DiagnosticTransportJson.Options used by every typed read.
/// </summary>
public static class DiagnosticLegacyCoverageReportJson
{
    public static DiagnosticLegacyCoverageReport Build(string json)
    {
        // Null, empty or whitespace input is rejected before parsing; JsonNode.Parse itself throws
        // JsonException on malformed text.
        if (string.IsNullOrWhiteSpace(json))
            throw new JsonException("JSON результата diagnose-db/diagnose-nats пустой.");
        // Parse returns null for the literal text null, which is turned into the same kind of
        // exception as empty input.
        return Build(JsonNode.Parse(json) ?? throw new JsonException("JSON результата diagnose-db/diagnose-nats не содержит данных."));
    }

    public static DiagnosticLegacyCoverageReport Build(JsonNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        // AsObject throws if the root is an array or a value; below the root, every absent or
        // wrongly typed section becomes null, and each reader treats null as empty.
        var root = node.AsObject();
        var result = ReadObject(root, "result");
        var route = ReadObject(root, "route");
        var parameterPlan = ReadObject(root, "parameterPlan");
        // The trace and the algorithm report may sit inside result or at the root; the nested copy
        // wins when both exist.
        var trace = ReadObject(result, "calculationTrace") ?? ReadObject(root, "calculationTrace");
        var algorithmReport = ReadObject(result, "algorithmReport") ?? ReadObject(root, "algorithmReport");
        var parameters = FlattenParameters(ReadArray(parameterPlan, "parameters"));
        var traceItems = ReadArray(trace, "items")?.OfType<JsonObject>().ToArray() ?? Array.Empty<JsonObject>();
        var states = ReadArray(result, "states")?.OfType<JsonObject>().ToArray() ?? Array.Empty<JsonObject>();
        var usages = ReadArray(algorithmReport, "usages")?.OfType<JsonObject>().ToArray() ?? Array.Empty<JsonObject>();

        // The nested fallbacks give the order route, then trace, then root, then 0; for example,
        // with no route.uid and trace.uid = 42, uid is 42. The route id is looked up under a
        // different key in each section.
        var uid = ReadInt(route, "uid", ReadInt(trace, "uid", ReadInt(root, "uid")));
        var routeId = ReadInt(route, "id", ReadInt(trace, "diagnosticRouteId", ReadInt(root, "diagnosticRouteId")));
        var finalState = ReadEnum(result, "state", FaultState.None);
        var stored = ReadBool(root, "stored");

        // When the plan has parameters, items follow the flattened plan and trace entries with no
        // matching parameter are ignored; only an empty or absent plan lets trace items alone
        // become the report.
        var items = parameters.Count > 0
            ? parameters.Select(p => BuildParameterItem(p, traceItems, states, usages)).ToArray()
            : traceItems.Select(BuildTraceOnlyItem).ToArray();

        return new DiagnosticLegacyCoverageReport(
            uid,
            routeId,
            finalState,
            stored,
            items.Length,
            items.Count(x => x.Status == DiagnosticLegacyCoverageStatus.Covered),
            items.Count(x => x.Status == DiagnosticLegacyCoverageStatus.Partial),
            items.Count(x => x.Status == DiagnosticLegacyCoverageStatus.Missing),
            items.Count(x => x.Status == DiagnosticLegacyCoverageStatus.Unsupported),
            items.Count(x => x.Status == DiagnosticLegacyCoverageStatus.Manual),
            items.OrderByDescending(x => x.Status).ThenBy(x => x.DiagnosisParameterId ?? int.MaxValue).ThenBy(x => x.RouteItemId ?? int.MaxValue).ToArray());
    }

    /// <summary>
    /// Combines one plan parameter with its matching trace item, state and usage; any of the three
    /// may be null, and each field prefers trace data, then state or usage, then the parameter or
    /// its processor.
    /// </summary>
    private static DiagnosticLegacyCoverageItem BuildParameterItem(
        JsonObject parameter,
        IReadOnlyList<JsonObject> traceItems,
        IReadOnlyList<JsonObject> states,
        IReadOnlyList<JsonObject> usages)
    {
        var processor = ReadObject(parameter, "processor");
        var parameterId = ReadNullableInt(parameter, "id");
        var parameterName = ReadString(parameter, "name");
        // Trace items and states are matched on diagnosisParameterId/diagnosisParameterName, while
        // usages use parameterName for the name match.
        var trace = FindByParameter(traceItems, parameterId, parameterName);
        var state = FindByParameter(states, parameterId, parameterName);
        var usage = FindUsage(usages, parameterId, parameterName);

        var procScheme = ReadNullableEnum<LegacyProcScheme>(processor, "procScheme");
        var procFlags = ReadNullableLong(processor, "procFlags");
        // If the trace lacks inputKind, it is inferred from the processor's scheme, and it is
        // Unknown when the scheme is absent or unmapped.
        var inputKind = ReadEnum(trace, "inputKind", InferInputKind(procScheme));
        var inputStatus = ReadNullableEnum<DiagnosticInputStatus>(trace, "inputStatus");
        var stateStatus = ReadNullableEnum<DiagnosticStateStatus>(trace, "stateStatus") ?? ReadNullableEnum<DiagnosticStateStatus>(state, "status");
        var faultState = ReadNullableEnum<FaultState>(trace, "state") ?? ReadNullableEnum<FaultState>(state, "state");
        // The trace value wins whenever it is present and readable as a bool; the usage flags are
        // consulted only otherwise, and both default to false.
        var algorithmFallback = ReadBool(trace, "algorithmFallback", ReadBool(usage, "isFallback"));
        var algorithmUnsupported = ReadBool(trace, "algorithmUnsupported", ReadBool(usage, "isUnsupported"));
        var algorithmProfile = ReadString(trace, "algorithmProfile") ?? ReadString(usage, "profileKind");
        // Without a trace hasValue flag, a state whose value property exists and is not JSON null
        // counts as having a value, even when that value is 0 or an empty string.
        var hasValue = ReadBool(trace, "hasValue", TryGetPropertyIgnoreCase(state, "value", out var val) && val is not null);
        // Each script flag is true if the processor holds non-blank script text for any listed key
        // or the trace reports the flag, so either source alone is enough.
        var hasLimitScripts = HasText(processor, "loLimitScript") || HasText(processor, "hiLimitScript") || ReadBool(trace, "hasLimitScripts");
        var hasMainScripts = HasText(processor, "mainDPScript") || HasText(processor, "dpSetScript") || ReadBool(trace, "hasMainScripts");
        var hasBoundsScripts = HasText(processor, "leftBoundScript") || HasText(processor, "rightBoundScript") || HasText(processor, "gearMeshFrequencyScript") || ReadBool(trace, "hasBoundsScripts");
        var hasExplicitLimits = HasNonNull(parameter, "loLimit") || HasNonNull(parameter, "hiLimit") || HasNonNull(parameter, "loLimitDefault") || HasNonNull(parameter, "hiLimitDefault") || ReadBool(trace, "hasExplicitLimits");
        // A user-scheme parameter with main scripts and the UserFunction profile gets its unknown
        // or unsupported input recorded as coverage.input.dependencyGraph, which keeps it from
        // being classed Unsupported on input grounds.
        var hasUnknownManualFunction = procScheme == LegacyProcScheme.User && hasMainScripts &&
                                       string.Equals(algorithmProfile, "UserFunction", StringComparison.OrdinalIgnoreCase);
        // Calculated evidence needs both a Calculated state status and a value; it lets missing
        // input data be treated as optional.
        var hasCalculatedValueEvidence = stateStatus == DiagnosticStateStatus.Calculated && hasValue;
        var codes = BuildCoverageCodes(trace, state, procScheme, inputKind, inputStatus, stateStatus, algorithmFallback,
            algorithmUnsupported, hasValue, hasLimitScripts, hasMainScripts, hasBoundsScripts, hasExplicitLimits, hasUnknownManualFunction,
            hasCalculatedValueEvidence);
        var status = DetermineStatus(codes, trace, state, inputStatus, stateStatus, algorithmFallback, algorithmUnsupported,
            hasValue, hasCalculatedValueEvidence);

        return new DiagnosticLegacyCoverageItem(
            parameterId,
            parameterName,
            ReadNullableEnum<DiagnosisParameterKind>(parameter, "kind"),
            procScheme,
            procFlags,
            ReadNullableInt(trace, "routeItemId") ?? ReadNullableInt(state, "routeItemId") ?? ReadNullableInt(parameter, "routeItemId"),
            ReadString(trace, "tagAddr") ?? ReadString(state, "tagAddr") ?? ReadString(parameter, "sourceTagAddr"),
            inputKind,
            inputStatus,
            stateStatus,
            faultState,
            hasValue,
            hasExplicitLimits,
            hasLimitScripts,
            hasMainScripts,
            hasBoundsScripts,
            ReadString(trace, "processorName") ?? ReadString(processor, "name"),
            ReadString(trace, "algorithm") ?? ReadString(processor, "algorithm"),
            algorithmProfile,
            algorithmFallback,
            algorithmUnsupported,
            status,
            codes,
            BuildComment(trace, state, usage, status, codes));
    }

    /// <summary>
    /// With no plan parameter, kind, scheme and flags are null and no state is known, so the codes
    /// always include coverage.procScheme.missing and coverage.state.detailsMissing and the status
    /// is never Covered. A trace item without inputKind defaults to Unknown, gets
    /// coverage.input.unknown and therefore ends as Unsupported.
    /// </summary>
    private static DiagnosticLegacyCoverageItem BuildTraceOnlyItem(JsonObject trace)
    {
        var inputKind = ReadEnum(trace, "inputKind", ProcessorInputKind.Unknown);
        var inputStatus = ReadNullableEnum<DiagnosticInputStatus>(trace, "inputStatus");
        var stateStatus = ReadNullableEnum<DiagnosticStateStatus>(trace, "stateStatus");
        var algorithmFallback = ReadBool(trace, "algorithmFallback");
        var algorithmUnsupported = ReadBool(trace, "algorithmUnsupported");
        var hasValue = ReadBool(trace, "hasValue");
        var hasCalculatedValueEvidence = stateStatus == DiagnosticStateStatus.Calculated && hasValue;
        var codes = BuildCoverageCodes(trace, null, null, inputKind, inputStatus, stateStatus, algorithmFallback,
            algorithmUnsupported, hasValue, ReadBool(trace, "hasLimitScripts"), ReadBool(trace, "hasMainScripts"),
            ReadBool(trace, "hasBoundsScripts"), ReadBool(trace, "hasExplicitLimits"), false, hasCalculatedValueEvidence);
        var status = DetermineStatus(codes, trace, null, inputStatus, stateStatus, algorithmFallback, algorithmUnsupported, hasValue, hasCalculatedValueEvidence);

        return new DiagnosticLegacyCoverageItem(
            ReadNullableInt(trace, "diagnosisParameterId"),
            ReadString(trace, "diagnosisParameterName"),
            null,
            null,
            null,
            ReadNullableInt(trace, "routeItemId"),
            ReadString(trace, "tagAddr"),
            inputKind,
            inputStatus,
            stateStatus,
            ReadNullableEnum<FaultState>(trace, "state"),
            hasValue,
            ReadBool(trace, "hasExplicitLimits"),
            ReadBool(trace, "hasLimitScripts"),
            ReadBool(trace, "hasMainScripts"),
            ReadBool(trace, "hasBoundsScripts"),
            ReadString(trace, "processorName"),
            ReadString(trace, "algorithm"),
            ReadString(trace, "algorithmProfile"),
            algorithmFallback,
            algorithmUnsupported,
            status,
            codes,
            BuildComment(trace, null, null, status, codes));
    }

    /// <summary>
    /// Builds the ordered list of string codes that both DetermineStatus and the comment text read,
    /// so renaming a code affects both. The scheme code embeds the enum name, for example
    /// coverage.procScheme.Rms.
    /// </summary>
    private static IReadOnlyList<string> BuildCoverageCodes(
        JsonObject? trace,
        JsonObject? state,
        LegacyProcScheme? procScheme,
        ProcessorInputKind inputKind,
        DiagnosticInputStatus? inputStatus,
        DiagnosticStateStatus? stateStatus,
        bool algorithmFallback,
        bool algorithmUnsupported,
        bool hasValue,
        bool hasLimitScripts,
        bool hasMainScripts,
        bool hasBoundsScripts,
        bool hasExplicitLimits,
        bool unknownInputSupported,
        bool calculatedValueEvidence)
    {
        var codes = new List<string>();
        if (procScheme == null)
            codes.Add("coverage.procScheme.missing");
        else
            codes.Add($"coverage.procScheme.{procScheme}");

        if (trace == null)
            codes.Add("coverage.trace.missing");
        if (state == null)
            codes.Add("coverage.state.detailsMissing");
        if (inputKind == ProcessorInputKind.Unknown)
            codes.Add(unknownInputSupported ? "coverage.input.dependencyGraph" : "coverage.input.unknown");
        // Missing input alongside a calculated value becomes coverage.input.optionalMissing, which
        // is not counted as an input problem below.
        if (inputStatus == DiagnosticInputStatus.MissingData)
            codes.Add(calculatedValueEvidence ? "coverage.input.optionalMissing" : "coverage.input.missing");
        if (inputStatus == DiagnosticInputStatus.ManualInputRequired)
            codes.Add("coverage.input.manual");
        // This can add coverage.input.dependencyGraph a second time after the Unknown check; the
        // final Distinct removes the repeat.
        if (inputStatus is DiagnosticInputStatus.UnsupportedInput or DiagnosticInputStatus.UnsupportedTag)
            codes.Add(unknownInputSupported ? "coverage.input.dependencyGraph" : "coverage.input.unsupported");
        if (stateStatus == DiagnosticStateStatus.MissingData)
            codes.Add("coverage.state.missing");
        if (stateStatus == DiagnosticStateStatus.ManualInputRequired)
            codes.Add("coverage.state.manual");
        if (stateStatus is DiagnosticStateStatus.UnsupportedAlgorithm or DiagnosticStateStatus.Error)
            codes.Add("coverage.state.unsupported");
        if (!hasValue)
            codes.Add("coverage.value.missing");
        if (algorithmFallback)
            codes.Add("coverage.algorithm.fallback");
        if (algorithmUnsupported)
            codes.Add("coverage.algorithm.unsupported");
        if (hasLimitScripts)
            codes.Add("coverage.script.limits");
        if (hasMainScripts)
            codes.Add("coverage.script.main");
        if (hasBoundsScripts)
            codes.Add("coverage.script.bounds");
        if (hasExplicitLimits)
            codes.Add("coverage.limits.explicit");

        // coverage.input.optionalMissing, coverage.input.manual and coverage.input.dependencyGraph
        // are left out of this check. Every coverage.state code counts as a state problem,
        // including coverage.state.detailsMissing, so a null state alone blocks the covered
        // marker.
        var hasInputProblem = codes.Any(x => x is "coverage.input.unknown" or "coverage.input.unsupported" or "coverage.input.missing");
        var hasStateProblem = codes.Any(x => x.StartsWith("coverage.state.", StringComparison.Ordinal));
        // coverage.calculation.covered is added only when there is a calculated value, both trace
        // and state exist, a scheme is known, and no input, state, value or unsupported-algorithm
        // problem code was produced.
        if (calculatedValueEvidence && trace != null && state != null && !hasInputProblem && !hasStateProblem &&
            !codes.Contains("coverage.procScheme.missing") && !codes.Contains("coverage.value.missing") &&
            !codes.Contains("coverage.algorithm.unsupported"))
            codes.Add("coverage.calculation.covered");
        // Distinct with ordinal comparison keeps the first occurrence of each code in insertion
        // order, so the output order is the order of the checks above.
        return codes.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Checks run in a fixed order: Unsupported, then Manual, then the calculated-value branch,
    /// then Missing, then Partial, then Covered. For example, stateStatus Calculated with a value,
    /// inputStatus MissingData, trace and state present, no fallback and a known scheme gives
    /// Covered, because the missing-data check is never reached.
    /// </summary>
    private static DiagnosticLegacyCoverageStatus DetermineStatus(
        IReadOnlyList<string> codes,
        JsonObject? trace,
        JsonObject? state,
        DiagnosticInputStatus? inputStatus,
        DiagnosticStateStatus? stateStatus,
        bool algorithmFallback,
        bool algorithmUnsupported,
        bool hasValue,
        bool calculatedValueEvidence)
    {
        // Input problems are taken from the codes, so the dependencyGraph rewrite avoids
        // Unsupported; the state status is read directly, so an Error state is always Unsupported.
        var unsupported = codes.Any(x => x is "coverage.input.unknown" or "coverage.input.unsupported") ||
                          stateStatus is DiagnosticStateStatus.UnsupportedAlgorithm or DiagnosticStateStatus.Error;
        if (algorithmUnsupported || unsupported)
            return DiagnosticLegacyCoverageStatus.Unsupported;
        if (inputStatus == DiagnosticInputStatus.ManualInputRequired || stateStatus == DiagnosticStateStatus.ManualInputRequired)
            return DiagnosticLegacyCoverageStatus.Manual;
        if (calculatedValueEvidence)
        {
            // Even with a calculated value, a missing trace or state, an algorithm fallback or an
            // unknown scheme limits the result to Partial.
            if (trace == null || state == null || algorithmFallback || codes.Contains("coverage.procScheme.missing"))
                return DiagnosticLegacyCoverageStatus.Partial;
            return DiagnosticLegacyCoverageStatus.Covered;
        }
        // Without calculated evidence, any missing input or state data, or the lack of a value,
        // gives Missing before the Partial conditions are considered.
        if (inputStatus == DiagnosticInputStatus.MissingData ||
            stateStatus == DiagnosticStateStatus.MissingData ||
            !hasValue)
            return DiagnosticLegacyCoverageStatus.Missing;
        if (trace == null || state == null || algorithmFallback || codes.Contains("coverage.procScheme.missing"))
            return DiagnosticLegacyCoverageStatus.Partial;
        return DiagnosticLegacyCoverageStatus.Covered;
    }

    /// <summary>
    /// Produces text such as coverage=Partial; some comment;
    /// codes=coverage.procScheme.Rms;coverage.state.detailsMissing. Only the first non-blank
    /// comment is kept, checked in the order trace, state, usage.
    /// </summary>
    private static string? BuildComment(JsonObject? trace, JsonObject? state, JsonObject? usage, DiagnosticLegacyCoverageStatus status, IReadOnlyList<string> codes)
    {
        var parts = new List<string> { $"coverage={status}" };
        var traceComment = ReadString(trace, "comment");
        var stateComment = ReadString(state, "comment");
        var usageComment = ReadString(usage, "comment");
        if (!string.IsNullOrWhiteSpace(traceComment))
            parts.Add(traceComment);
        else if (!string.IsNullOrWhiteSpace(stateComment))
            parts.Add(stateComment);
        else if (!string.IsNullOrWhiteSpace(usageComment))
            parts.Add(usageComment);
        parts.Add("codes=" + string.Join(';', codes));
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Maps legacy schemes to the input kind their processor reads; a null scheme or any unlisted
    /// scheme gives Unknown.
    /// </summary>
    private static ProcessorInputKind InferInputKind(LegacyProcScheme? procScheme) =>
        procScheme switch
        {
            LegacyProcScheme.Tech or LegacyProcScheme.Scalar => ProcessorInputKind.Scalar,
            LegacyProcScheme.SignalRms or LegacyProcScheme.SignalPeak => ProcessorInputKind.Signal,
            LegacyProcScheme.Rms or LegacyProcScheme.A or LegacyProcScheme.R or
            LegacyProcScheme.D or LegacyProcScheme.M or LegacyProcScheme.Excess or LegacyProcScheme.Slide => ProcessorInputKind.Spectrum,
            _ => ProcessorInputKind.Unknown
        };

    /// <summary>
    /// An id match always beats a name match; among duplicates the first entry in array order wins.
    /// Entries without a readable diagnosisParameterId never match by id, and names are compared
    /// ignoring case.
    /// </summary>
    private static JsonObject? FindByParameter(IReadOnlyList<JsonObject> items, int? parameterId, string? parameterName)
    {
        if (parameterId is not null)
        {
            var byId = items.FirstOrDefault(x => ReadNullableInt(x, "diagnosisParameterId") == parameterId);
            if (byId is not null) return byId;
        }
        if (!string.IsNullOrWhiteSpace(parameterName))
        {
            var byName = items.FirstOrDefault(x => string.Equals(ReadString(x, "diagnosisParameterName"), parameterName, StringComparison.OrdinalIgnoreCase));
            if (byName is not null) return byName;
        }
        return null;
    }

    /// <summary>
    /// Same lookup as FindByParameter except that the name is read from parameterName, the key the
    /// algorithm report uses.
    /// </summary>
    private static JsonObject? FindUsage(IReadOnlyList<JsonObject> usages, int? parameterId, string? parameterName)
    {
        if (parameterId is not null)
        {
            var byId = usages.FirstOrDefault(x => ReadNullableInt(x, "diagnosisParameterId") == parameterId);
            if (byId is not null) return byId;
        }
        if (!string.IsNullOrWhiteSpace(parameterName))
        {
            var byName = usages.FirstOrDefault(x => string.Equals(ReadString(x, "parameterName"), parameterName, StringComparison.OrdinalIgnoreCase));
            if (byName is not null) return byName;
        }
        return null;
    }

    /// <summary>
    /// Non-object entries in the array are skipped; a null array yields an empty list, which makes
    /// Build fall back to trace-only items.
    /// </summary>
    private static IReadOnlyList<JsonObject> FlattenParameters(JsonArray? parameters)
    {
        if (parameters is null) return Array.Empty<JsonObject>();
        var result = new List<JsonObject>();
        foreach (var parameter in parameters.OfType<JsonObject>())
            AddParameter(parameter, result);
        return result;
    }

    /// <summary>
    /// Depth-first pre-order: the parameter itself, then its mainParameter subtree, then each
    /// sub-parameter subtree. A parsed JSON tree has no cycles, so the recursion ends. A parameter
    /// written twice in the JSON becomes two items.
    /// </summary>
    private static void AddParameter(JsonObject parameter, List<JsonObject> result)
    {
        result.Add(parameter);
        var main = ReadObject(parameter, "mainParameter");
        if (main is not null) AddParameter(main, result);
        var subs = ReadArray(parameter, "subParameters")?.OfType<JsonObject>() ?? Array.Empty<JsonObject>();
        foreach (var sub in subs) AddParameter(sub, result);
    }

    /// <summary>
    /// A property that exists but is not an object yields null, just like an absent one.
    /// </summary>
    private static JsonObject? ReadObject(JsonObject? obj, string name) =>
        TryGetPropertyIgnoreCase(obj, name, out var value) && value is JsonObject result ? result : null;

    private static JsonArray? ReadArray(JsonObject? obj, string name) =>
        TryGetPropertyIgnoreCase(obj, name, out var value) && value is JsonArray result ? result : null;

    /// <summary>
    /// JSON null, an absent property or a value that fails to deserialize as int all return the
    /// fallback, which lets calls be nested into a chain of sources.
    /// </summary>
    private static int ReadInt(JsonObject? obj, string name, int fallback = 0)
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var value) || value is null) return fallback;
        try { return JsonSerializer.Deserialize<int>(value, DiagnosticTransportJson.Options); } catch { return fallback; }
    }

    private static int? ReadNullableInt(JsonObject? obj, string name)
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var value) || value is null) return null;
        try { return JsonSerializer.Deserialize<int?>(value, DiagnosticTransportJson.Options); } catch { return null; }
    }

    private static long? ReadNullableLong(JsonObject? obj, string name)
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var value) || value is null) return null;
        try { return JsonSerializer.Deserialize<long?>(value, DiagnosticTransportJson.Options); } catch { return null; }
    }

    /// <summary>
    /// Like ReadInt, any failure, including a JSON null or an unreadable value, returns the
    /// fallback rather than throwing.
    /// </summary>
    private static bool ReadBool(JsonObject? obj, string name, bool fallback = false)
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var value) || value is null) return fallback;
        try { return JsonSerializer.Deserialize<bool>(value, DiagnosticTransportJson.Options); } catch { return fallback; }
    }

    /// <summary>
    /// Returns null for absent, JSON null or unreadable values, so callers can chain alternatives
    /// with ??.
    /// </summary>
    private static string? ReadString(JsonObject? obj, string name)
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var value) || value is null) return null;
        try { return JsonSerializer.Deserialize<string?>(value, DiagnosticTransportJson.Options); } catch { return null; }
    }

    private static TEnum ReadEnum<TEnum>(JsonObject? obj, string name, TEnum fallback) where TEnum : struct, Enum =>
        ReadNullableEnum<TEnum>(obj, name) ?? fallback;

    /// <summary>
    /// Tries three readings in turn: the serializer with the shared options, then a
    /// case-insensitive name parse of a string value, then an integer that must be a defined
    /// member. Each failure is swallowed, and null comes back only when all three fail.
    /// </summary>
    private static TEnum? ReadNullableEnum<TEnum>(JsonObject? obj, string name) where TEnum : struct, Enum
    {
        if (!TryGetPropertyIgnoreCase(obj, name, out var value) || value is null) return null;
        try { return JsonSerializer.Deserialize<TEnum>(value, DiagnosticTransportJson.Options); }
        catch { try { if (Enum.TryParse<TEnum>(value.GetValue<string>(), true, out var parsed)) return parsed; } catch { } }
        try
        {
            var number = value.GetValue<int>();
            if (Enum.IsDefined(typeof(TEnum), number))
                return (TEnum)Enum.ToObject(typeof(TEnum), number);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Whitespace-only text counts as absent, so a script of spaces does not set a script flag.
    /// </summary>
    private static bool HasText(JsonObject? obj, string name) =>
        !string.IsNullOrWhiteSpace(ReadString(obj, name));

    /// <summary>
    /// Any present non-null value counts, including 0, false or an empty string; only absence or
    /// JSON null gives false.
    /// </summary>
    private static bool HasNonNull(JsonObject? obj, string name) =>
        TryGetPropertyIgnoreCase(obj, name, out var value) && value is not null;

    /// <summary>
    /// Scans properties in document order and returns the first key equal to the name ignoring
    /// case. It returns true with a null value for a JSON null, which is why the callers check the
    /// value separately.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonObject? obj, string name, out JsonNode? value)
    {
        value = null;
        if (obj is null) return false;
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

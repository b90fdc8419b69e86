/*
 * Checks how a legacy diagnosis-parameter export would be calculated against caller-supplied
 * scalar, spectrum and signal values. Run validates the export, converts it into a batch and
 * validates that too, then resolves the uid and route id. It builds a route and an input set from
 * the input and filters the batch's parameters into a plan for that route. The plan drives the
 * algorithm report and the rule executor, and a compatibility analysis of the batch runs
 * alongside. Their outputs are packed into one result with a summary comment and counts of
 * supplied inputs; unusable input throws InvalidOperationException.
 */
namespace Galvotra.Diagnostics;

public static class DiagnosticLegacyDryRunRunner
{
    public static DiagnosticLegacyDryRunResult Run(
        LegacyDiesDiagnosisParameterExport export,
        DiagnosticLegacyDryRunInput? input = null)
    {
        ArgumentNullException.ThrowIfNull(export);
        // With no input, an all-null record is used, so the uid and route id must then come from
        // the batch and no inputs are bound.
        input ??= new DiagnosticLegacyDryRunInput(null, null, null, null, null, null);

        var validationReport = DiagnosisParameterImportValidator.Validate(export);
        if (!validationReport.IsValid)
            throw new InvalidOperationException("Legacy-выгрузка содержит ошибки валидации и не может быть проверочно рассчитана.");

        var batch = LegacyDiesDiagnosisParameterImporter.BuildBatch(export);
        // The converted batch is validated again, and this second report overwrites the first, so
        // the result always carries the batch report.
        validationReport = DiagnosisParameterImportValidator.Validate(batch);
        if (!validationReport.IsValid)
            throw new InvalidOperationException("Нормализованный legacy batch содержит ошибки валидации и не может быть проверочно рассчитан.");

        var uid = ResolveUid(batch, input);
        var diagnosticRouteId = ResolveDiagnosticRouteId(batch, input);
        // This date also sets the day window in BuildInputSet and is the timestamp for any input
        // without its own Ts.
        var date = input.Date ?? DateTimeOffset.Now;
        var route = BuildRoute(uid, diagnosticRouteId, input, batch);
        var parameterPlan = BuildParameterPlan(uid, diagnosticRouteId, batch);
        var inputSet = BuildInputSet(uid, diagnosticRouteId, date, input);
        // The plan must exist before both the algorithm report and the execution, and the trace
        // needs route, plan, inputs, execution and report together.
        var algorithmReport = DiagnosticProcessorAlgorithmReportBuilder.Build(parameterPlan);
        var execution = DiagnosticRuleExecutor.Execute(inputSet, parameterPlan);
        var trace = DiagnosticCalculationTraceBuilder.Build(route, parameterPlan, inputSet, execution, algorithmReport);
        var runSummary = BuildRunSummary(route, inputSet, execution);
        var compatibilityReport = DiagnosticLegacyCompatibilityAnalyzer.Analyze(batch);

        return new DiagnosticLegacyDryRunResult(
            new DiagnosticsResult(
                execution.State,
                date,
                BuildComment(route, parameterPlan, inputSet, execution, compatibilityReport, trace),
                execution.States,
                runSummary,
                algorithmReport,
                trace,
                execution.Aggregation,
                DiagnosticTechnicalConclusionBuilder.Build(execution.Aggregation ?? DiagnosticStateAggregator.Aggregate(execution.States, 5)),
                null),
            compatibilityReport,
            validationReport,
            (input.Scalars is null) ? 0 : input.Scalars.Count,
            (input.Spectra is null) ? 0 : input.Spectra.Count,
            (input.Signals is null) ? 0 : input.Signals.Count);
    }

    private static int ResolveUid(DiagnosisParameterImportBatch batch, DiagnosticLegacyDryRunInput input)
    {
        // An input uid replaces the batch uid before the sign check, so input -1 with batch uid 7
        // still throws.
        var uid = input.Uid ?? batch.Uid;
        if (uid <= 0)
            throw new InvalidOperationException("Для проверочного прогона нужен положительный uid.");
        return uid;
    }

    private static int ResolveDiagnosticRouteId(DiagnosisParameterImportBatch batch, DiagnosticLegacyDryRunInput input)
    {
        // The pattern is false for null and for 0 or negatives, so those fall back to the
        // bindings.
        if (input.DiagnosticRouteId is > 0)
            return input.DiagnosticRouteId.Value;

        // Picks the smallest positive route id among the bindings; routes 12, 5, 12 give 5. With
        // none, FirstOrDefault yields 0 and the check below throws.
        var routeId = batch.Bindings
            .Select(x => x.DiagnosticRouteId)
            .Where(x => x > 0)
            .Distinct()
            .OrderBy(x => x)
            .FirstOrDefault();

        if (routeId <= 0)
            throw new InvalidOperationException("Для проверочного прогона нужен diagnosticRouteId: укажите его во входном JSON или в legacy bindings.");

        return routeId;
    }

    private static DiagnosisParameterPlan BuildParameterPlan(
        int uid,
        int diagnosticRouteId,
        DiagnosisParameterImportBatch batch)
    {
        // Keeps one binding per parameter on this route, the one with the lowest SortOrder;
        // OrderBy is stable, so a tie keeps the earliest in batch order.
        var bindings = batch.Bindings
            .Where(x => x.DiagnosticRouteId == diagnosticRouteId)
            .GroupBy(x => x.DiagnosisParameterId)
            .ToDictionary(x => x.Key, x => x.OrderBy(y => y.SortOrder).First());

        // A parameter is kept when it is bound to the route or names the route itself; if the
        // batch has no bindings at all, every parameter is kept.
        var parameters = batch.Parameters
            .Where(x => bindings.ContainsKey(x.Id) || x.DiagnosticRouteId == diagnosticRouteId || batch.Bindings.Count == 0)
            .Select(x => ApplyBinding(x, bindings.TryGetValue(x.Id, out var binding) ? binding : null, diagnosticRouteId))
            .OrderBy(x => bindings.TryGetValue(x.Id, out var binding) ? binding.SortOrder : 0)
            .ThenBy(x => x.Id)
            .ToArray();

        return new DiagnosisParameterPlan(uid, diagnosticRouteId, parameters, "legacy-dies-dry-run");
    }

    private static DiagnosisParameterRecord ApplyBinding(
        DiagnosisParameterRecord parameter,
        DiagnosisRouteParameterBinding? binding,
        int diagnosticRouteId)
    {
        // Without a binding the parameter keeps its own route id and only a missing one is filled
        // in.
        if (binding is null)
            return parameter with { DiagnosticRouteId = parameter.DiagnosticRouteId ?? diagnosticRouteId };

        // A binding forces the route id; its route item and non-blank tag address override the
        // parameter's when present.
        return parameter with
        {
            DiagnosticRouteId = diagnosticRouteId,
            RouteItemId = binding.RouteItemId ?? parameter.RouteItemId,
            SourceTagAddr = NormalizeString(binding.SourceTagAddr) ?? parameter.SourceTagAddr
        };
    }

    private static DiagnosticRouteRecord BuildRoute(
        int uid,
        int diagnosticRouteId,
        DiagnosticLegacyDryRunInput input,
        DiagnosisParameterImportBatch batch)
    {
        // Маршрут synthesising для dry-run: items из входного JSON + items упомянутые в bindings.
        var items = new Dictionary<int, DiagnosisRouteItemRecord>();

        foreach (var scalar in input.Scalars ?? Array.Empty<DiagnosticLegacyDryRunScalarInput>())
            items[scalar.RouteItemId] = new DiagnosisRouteItemRecord(scalar.RouteItemId, BuildTagAddr(uid, scalar.ChannelNo, scalar.TagAddr), null);
        foreach (var spectrum in input.Spectra ?? Array.Empty<DiagnosticLegacyDryRunSamplesInput>())
            items[spectrum.RouteItemId] = new DiagnosisRouteItemRecord(spectrum.RouteItemId, BuildTagAddr(uid, spectrum.ChannelNo, spectrum.TagAddr), null);
        foreach (var signal in input.Signals ?? Array.Empty<DiagnosticLegacyDryRunSamplesInput>())
            items[signal.RouteItemId] = new DiagnosisRouteItemRecord(signal.RouteItemId, BuildTagAddr(uid, signal.ChannelNo, signal.TagAddr), null);

        foreach (var binding in batch.Bindings.Where(x => x.DiagnosticRouteId == diagnosticRouteId))
        {
            // Bindings only add items the input lacks, so tag addresses from the input win. The
            // fallback name uses the route item id in the channel position.
            if (binding.RouteItemId is not null && !items.ContainsKey(binding.RouteItemId.Value))
                items[binding.RouteItemId.Value] = new DiagnosisRouteItemRecord(
                    binding.RouteItemId.Value,
                    NormalizeString(binding.SourceTagAddr) ?? $"Unit {uid} Ch {binding.RouteItemId}", null);
        }

        // Sorting by id makes the item order independent of dictionary and input order.
        var orderedItems = items.Values.OrderBy(x => x.Id).ToArray();
        return new DiagnosticRouteRecord(diagnosticRouteId, uid, 0, null, $"legacy dry-run route #{diagnosticRouteId}", orderedItems, null);
    }

    private static DiagnosticInputSet BuildInputSet(
        int uid,
        int diagnosticRouteId,
        DateTimeOffset date,
        DiagnosticLegacyDryRunInput input)
    {
        // dateFrom/dateTo по умолчанию — полный день от входного Date.
        var from = new DateTimeOffset(date.Year, date.Month, date.Day, 0, 0, 0, date.Offset);
        // The window ends one tick before the next midnight, covering the whole local day of date
        // in its own offset.
        var to = from.AddDays(1).AddTicks(-1);

        var bindings = new List<DiagnosticInputBinding>();

        foreach (var scalar in input.Scalars ?? Array.Empty<DiagnosticLegacyDryRunScalarInput>())
        {
            var tag = new UnitChannelKey(uid, scalar.ChannelNo);
            var item = new DiagnosisRouteItemRecord(scalar.RouteItemId, BuildTagAddr(uid, scalar.ChannelNo, scalar.TagAddr), null);
            // Each scalar becomes one archive record; the value is written with the invariant
            // culture, so 3.5 stays "3.5" whatever the current culture.
            var record = new ArchiveRecord(0, uid, scalar.ChannelNo, scalar.Ts ?? date, scalar.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), scalar.Quality);
            bindings.Add(DiagnosticInputBinding.Scalar(item, tag, [record]));
        }

        // Unlike the route, the input set keeps every entry, so two inputs with the same route
        // item id give two bindings.
        foreach (var spectrum in input.Spectra ?? Array.Empty<DiagnosticLegacyDryRunSamplesInput>())
            bindings.Add(BuildSamplesBinding(uid, date, spectrum, ProcessorInputKind.Spectrum, AcsType.Spectrum));

        foreach (var signal in input.Signals ?? Array.Empty<DiagnosticLegacyDryRunSamplesInput>())
            bindings.Add(BuildSamplesBinding(uid, date, signal, ProcessorInputKind.Signal, AcsType.Signal));

        return new DiagnosticInputSet(uid, diagnosticRouteId, from, to, bindings);
    }

    private static DiagnosticInputBinding BuildSamplesBinding(
        int uid,
        DateTimeOffset date,
        DiagnosticLegacyDryRunSamplesInput samples,
        ProcessorInputKind kind,
        AcsType acsType)
    {
        var tag = new UnitChannelKey(uid, samples.ChannelNo);
        var item = new DiagnosisRouteItemRecord(samples.RouteItemId, BuildTagAddr(uid, samples.ChannelNo, samples.TagAddr), null);
        // FilterFreq is clamped to at least 0 and AvgCount to at least 1, so an AvgCount of 0
        // becomes 1; a blank spectrum variant becomes "Undefined".
        var record = new MeasurementSamplesRecord(
            0,
            0,
            uid,
            samples.ChannelNo,
            0,
            samples.ChannelNo,
            0,
            0,
            samples.Ts ?? date,
            samples.Duration ?? TimeSpan.Zero,
            acsType,
            ParseAcsModeOrDefault(samples.AcsMode, acsType, AcsMode.Ordinary),
            samples.AcsId,
            samples.UpperFreq,
            Math.Max(0, samples.FilterFreq),
            Math.Max(1, samples.AvgCount),
            NormalizeString(samples.SpectrumVariant) ?? "Undefined",
            samples.Samples);

        // Frequency type and direction are not part of the record, so they are attached through
        // the metadata store keyed by the record; unknown names throw.
        DiagnosticSampleMetadataStore.Set(record, ParseNullableEnum<AcsFreqType>(samples.FrequencyType), ParseNullableEnum<Direction>(samples.Direction));
        return DiagnosticInputBinding.Samples(item, kind, tag, [record]);
    }

    private static DiagnosticRunSummary BuildRunSummary(
        DiagnosticRouteRecord route,
        DiagnosticInputSet inputSet,
        DiagnosticExecutionResult execution) =>
        new(
            route.Items.Count,
            route.MeasureRoute?.Items.Count ?? 0,
            inputSet.Bindings.Count,
            inputSet.ReadyCount,
            inputSet.MissingCount,
            inputSet.ManualCount,
            inputSet.UnsupportedCount,
            inputSet.UnresolvedCount,
            execution.States.Count,
            execution.CalculatedCount,
            execution.MissingCount,
            execution.ManualCount,
            execution.UnsupportedCount,
            execution.UnresolvedCount);

    private static string BuildComment(
        DiagnosticRouteRecord route,
        DiagnosisParameterPlan parameterPlan,
        DiagnosticInputSet inputSet,
        DiagnosticExecutionResult execution,
        DiagnosticLegacyCompatibilityReport compatibilityReport,
        DiagnosticCalculationTrace trace) =>
        $"Legacy dry-run маршрута '{route.Name}': параметры {parameterPlan.EnabledCount}/{parameterPlan.TotalCount}, " +
        $"входы {inputSet.ReadyCount}/{inputSet.Bindings.Count}, состояния {execution.CalculatedCount}/{execution.States.Count}, " +
        $"compat issues {compatibilityReport.Issues.Count} ({compatibilityReport.ErrorCount} error, {compatibilityReport.WarningCount} warning), " +
        $"итоговое состояние {execution.State}. {trace}";

    private static string BuildTagAddr(int uid, int channelNo, string? tagAddr) =>
        NormalizeString(tagAddr) ?? $"Unit {uid} Ch {channelNo}";

    private static AcsMode ParseAcsModeOrDefault(string? value, AcsType acsType, AcsMode defaultValue)
    {
        var normalized = NormalizeString(value);
        if (normalized is null)
            return defaultValue;

        // For signals, "Signal" or "SigImpulse" in any case maps to AcsMode.SigImpluse before the
        // plain name lookup.
        if (acsType == AcsType.Signal && (normalized.Equals("Signal", StringComparison.OrdinalIgnoreCase) || normalized.Equals("SigImpulse", StringComparison.OrdinalIgnoreCase)))
            return AcsMode.SigImpluse;

        // The default applies only to blank values here; any other unknown name throws inside
        // ParseNullableEnum instead of falling back.
        return ParseNullableEnum<AcsMode>(normalized) ?? defaultValue;
    }

    private static TEnum ParseEnumOrDefault<TEnum>(string? value, TEnum defaultValue)
        where TEnum : struct, Enum =>
        ParseNullableEnum<TEnum>(value) ?? defaultValue;

    private static TEnum? ParseNullableEnum<TEnum>(string? value)
        where TEnum : struct, Enum
    {
        var normalized = NormalizeString(value);
        if (normalized is null)
            return null;

        // Matching ignores case, and Enum.TryParse also accepts numeric strings, so "2" parses
        // even if no member has that value.
        if (!Enum.TryParse<TEnum>(normalized, ignoreCase: true, out var parsed))
            throw new InvalidOperationException($"Неизвестное значение {typeof(TEnum).Name}: '{value}'.");
        return parsed;
    }

    /// <summary>
    /// Blank or whitespace-only strings become null so callers can chain defaults with ??; other
    /// values are trimmed.
    /// </summary>
    private static string? NormalizeString(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

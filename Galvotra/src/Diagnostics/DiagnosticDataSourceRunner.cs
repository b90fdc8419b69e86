namespace Galvotra.Diagnostics;

/// <summary>
/// Diagnosis of one route on the data a hub data source holds (diagnose-db, diagnose-nats, the API server's
/// diagnosisRequest): the route and its parameters come from the source; each route item that an enabled
/// parameter uses is bound to the unit channel its address names and gets that channel's archive values
/// (scalar parameters) or measurement samples (spectrum, signal) of the day of the date. The rule executor
/// of the offline diagnosis computes the states; the result is stored as a history point unless not asked.
/// </summary>
public static class DiagnosticDataSourceRunner
{
    public static DiagnosticDataSourceRunResult Run(IHubDataSource source, DiagnosticDataSourceRunRequest request)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(request);

        var route = source.GetDiagnosticRoute(request.DiagnosticRouteId)
                    ?? throw new InvalidOperationException($"Диагностический маршрут {request.DiagnosticRouteId} не найден в источнике данных.");
        var parameters = (source as IDiagnosisParameterDataSource)?.GetDiagnosisParameters(request.Uid, route.Id) ?? [];
        var plan = new DiagnosisParameterPlan(request.Uid, route.Id, parameters, source.GetType().Name);
        if (request.LimitOverrides is { } overrides)
            plan = overrides.Apply(plan);

        var date = request.Date;
        var from = new DateTimeOffset(date.Year, date.Month, date.Day, 0, 0, 0, date.Offset);
        var till = from.AddDays(1).AddTicks(-1);
        var bindings = route.Items
            .Select(item => Bind(source, request.Uid, item, plan, from, till))
            .OfType<DiagnosticInputBinding>()
            .ToArray();
        var inputSet = new DiagnosticInputSet(request.Uid, route.Id, from, till, bindings);

        var algorithmReport = DiagnosticProcessorAlgorithmReportBuilder.Build(plan);
        var execution = DiagnosticRuleExecutor.Execute(inputSet, plan);
        var trace = DiagnosticCalculationTraceBuilder.Build(route, plan, inputSet, execution, algorithmReport);
        var aggregation = execution.Aggregation ?? DiagnosticStateAggregator.Aggregate(execution.States, 5);
        var summary = new DiagnosticRunSummary(
            route.Items.Count, route.MeasureRoute?.Items.Count ?? 0,
            inputSet.Bindings.Count, inputSet.ReadyCount, inputSet.MissingCount, inputSet.ManualCount, inputSet.UnsupportedCount, inputSet.UnresolvedCount,
            execution.States.Count, execution.CalculatedCount, execution.MissingCount, execution.ManualCount, execution.UnsupportedCount, execution.UnresolvedCount);
        var comment = $"Диагностика маршрута '{route.Name}' на {date:yyyy-MM-dd}: {plan}, {inputSet}, {execution.GetComment()}, итоговое состояние {execution.State}. {trace}";

        var stored = false;
        if (request.StoreResult && source is IDiagnosticHistoryDataSource history)
        {
            history.SaveDiagnosticHistoryPoint(new DiagnosticHistoryPoint(request.Uid, route.Id, date, execution.State, execution.States, summary, comment, trace));
            stored = true;
        }

        var result = new DiagnosticsResult(execution.State, date, comment, execution.States, summary, algorithmReport, trace, aggregation,
            DiagnosticTechnicalConclusionBuilder.Build(aggregation));
        return new DiagnosticDataSourceRunResult(result, route, plan, inputSet, algorithmReport, trace, stored);
    }

    /// <summary>Null for an item no enabled parameter uses.</summary>
    private static DiagnosticInputBinding? Bind(IHubDataSource source, int uid, DiagnosisRouteItemRecord item, DiagnosisParameterPlan plan,
        DateTimeOffset from, DateTimeOffset till)
    {
        var parameter = plan.Parameters.FirstOrDefault(x => x.Enabled && (x.RouteItemId == item.Id
            || x.RouteItemId is null && string.Equals(x.SourceTagAddr?.Trim(), item.TagAddr, StringComparison.OrdinalIgnoreCase)));
        if (parameter is null)
            return null;

        var requirements = parameter.Processor?.GetInputRequirements() ?? [];
        var kind = requirements.FirstOrDefault()?.Kind ?? ProcessorInputKind.Unknown;
        if (kind == ProcessorInputKind.Manual)
            return DiagnosticInputBinding.Manual(item, null, "параметр вводится вручную");
        if (!item.TryGetUnitChannelKey(uid, out var key))
            return DiagnosticInputBinding.Unresolved(item, kind, $"адрес '{item.TagAddr}' не указывает канал агрегата");

        // A scheme that also takes a spectrum (Rms) falls back to it when the scalar archive has nothing.
        var archive = kind == ProcessorInputKind.Scalar ? source.GetArchive(key.Uid, key.No, from, till) : [];
        if (kind == ProcessorInputKind.Scalar && archive.Count == 0 && requirements.Any(x => x.Kind == ProcessorInputKind.Spectrum))
            kind = ProcessorInputKind.Spectrum;

        return kind switch
        {
            ProcessorInputKind.Scalar => DiagnosticInputBinding.Scalar(item, key, archive),
            ProcessorInputKind.Spectrum => DiagnosticInputBinding.Samples(item, kind, key, WithMetadata(item, source.GetMeasurementSamples(key.Uid, key.No, from, till, AcsType.Spectrum))),
            ProcessorInputKind.Signal => DiagnosticInputBinding.Samples(item, kind, key, WithMetadata(item, source.GetMeasurementSamples(key.Uid, key.No, from, till, AcsType.Signal))),
            _ => DiagnosticInputBinding.Unsupported(item, kind, key, "вход процессора не распознан"),
        };
    }

    /// <summary>
    /// Stored samples carry no frequency type or direction; a route item of a legacy import names them in its
    /// device path (legacy-dies/dat1/{unit}/pt-{point}/{type}/{mode}/{direction}/{units}/{lowHigh}/{upperFreq}),
    /// which holds for the channel's samples of its upper frequency only.
    /// </summary>
    private static List<MeasurementSamplesRecord> WithMetadata(RouteItem item, List<MeasurementSamplesRecord> records)
    {
        if (item.DevicePath?.Split('/') is { Length: 10 } path && path[0] == "legacy-dies")
        {
            foreach (var record in records.Where(x => $"{x.UpperFreq}" == path[9]))
                DiagnosticSampleMetadataStore.Set(record, Enum.TryParse<AcsFreqType>(path[8], true, out var type) ? type : null,
                    Enum.TryParse<Direction>(path[6], true, out var direction) ? direction : null);
        }
        return records;
    }
}

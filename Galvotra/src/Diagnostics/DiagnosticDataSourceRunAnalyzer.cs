/*
 * Builds a summary of one diagnostic data-source run: headline counts plus an ordered list of
 * issues. Values on the run result are used first, with run-level values as the fallback. Each Add
 * helper then appends to one shared issue list in a fixed sequence: parameters, inputs, states,
 * algorithms, storage. Most counts come from the run summary if present, then the calculation
 * trace, then the detailed collections, and otherwise zero.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Аналитика выполнения диагностического расчета: параметры, входы, состояния, алгоритмы и трассировка.
/// </summary>
public static class DiagnosticDataSourceRunAnalyzer
{
    /// <summary>
    /// Collects issues from every helper and sorts them once at the end, so the order in which the
    /// helpers append has no effect on the output order.
    /// </summary>
    public static DiagnosticDataSourceRunAnalysis Analyze(DiagnosticDataSourceRunResult run)
    {
        ArgumentNullException.ThrowIfNull(run);

        var result = run.Result;
        var route = run.Route;
        var summary = result.Summary;
        // The trace on the result wins over the run's trace. It can still be null, so every later
        // read of it uses null-conditional access.
        var trace = result.CalculationTrace ?? run.CalculationTrace;
        // After this chain the report is never null, because the Empty report is the last
        // fallback. The algorithm helpers can iterate its usages without a null check.
        var algorithmReport = result.AlgorithmReport ?? run.AlgorithmReport ?? DiagnosticProcessorAlgorithmPlanReport.Empty;

        var issues = new List<DiagnosticDataSourceRunAnalysisIssue>();

        AddParameterIssues(run.ParameterPlan, issues);
        AddInputIssues(summary, run.InputSet, issues);
        AddStateIssues(summary, result.States, trace, issues);
        AddAlgorithmIssues(algorithmReport, trace, issues);
        AddStorageIssues(run.Stored, issues);

        // The state unresolved count has no trace fallback. The algorithm counts prefer the trace
        // over the report. In sorting, higher severity values come first. A missing parameter or
        // route item id sorts as int.MaxValue, so such issues follow those that have ids. For
        // example, two warnings with parameter ids 5 and null come out as 5, then null. The code,
        // compared ordinally, is the last tie-breaker.
        var analysis = new DiagnosticDataSourceRunAnalysis(
            route.Uid,
            route.Id,
            result.State,
            run.Stored,
            route.Items.Count,
            route.MeasureRoute?.Items.Count ?? summary?.MeasureRouteItemCount ?? 0,
            run.ParameterPlan.TotalCount,
            run.ParameterPlan.EnabledCount,
            summary?.InputTotalCount ?? run.InputSet.Bindings.Count,
            summary?.InputReadyCount ?? run.InputSet.ReadyCount,
            summary?.InputMissingCount ?? run.InputSet.MissingCount,
            summary?.InputManualCount ?? run.InputSet.ManualCount,
            summary?.InputUnsupportedCount ?? run.InputSet.UnsupportedCount,
            summary?.InputUnresolvedCount ?? run.InputSet.UnresolvedCount,
            summary?.StateTotalCount ?? trace?.StateTotalCount ?? result.States?.Count ?? 0,
            summary?.StateCalculatedCount ?? trace?.StateCalculatedCount ?? 0,
            summary?.StateMissingCount ?? trace?.StateMissingCount ?? 0,
            summary?.StateManualCount ?? trace?.StateManualCount ?? 0,
            summary?.StateUnsupportedCount ?? trace?.StateUnsupportedCount ?? 0,
            summary?.StateUnresolvedCount ?? 0,
            trace?.AlgorithmFallbackCount ?? algorithmReport.FallbackCount,
            trace?.AlgorithmUnsupportedCount ?? algorithmReport.UnsupportedCount,
            issues
                .OrderByDescending(x => x.Severity)
                .ThenBy(x => x.DiagnosisParameterId ?? int.MaxValue)
                .ThenBy(x => x.RouteItemId ?? int.MaxValue)
                .ThenBy(x => x.Code, StringComparer.Ordinal)
                .ToArray());

        return analysis;
    }

    /// <summary>
    /// Reports a missing or fully disabled parameter plan, and parameters whose input type was not
    /// recognised. Each issue carries the plan source as its comment.
    /// </summary>
    private static void AddParameterIssues(
        DiagnosisParameterPlan plan,
        List<DiagnosticDataSourceRunAnalysisIssue> issues)
    {
        if (plan.TotalCount == 0)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.parameter.none",
                "Источник данных не вернул диагностические параметры для маршрута.",
                "dataSource.parameterPlan",
                Field: "Parameters",
                Comment: plan.Source));

            // Returning here keeps an empty plan from also producing the "no enabled" warning. The
            // enabled and unknown checks below are independent, so both can fire together.
            return;
        }

        if (plan.EnabledCount == 0)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.parameter.noEnabled",
                "Все диагностические параметры отключены.",
                "dataSource.parameterPlan",
                Field: "Enabled",
                Comment: plan.Source));
        }

        if (plan.UnknownCount > 0)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.parameter.unknownInput",
                $"Есть параметры с нераспознанным типом входа: {plan.UnknownCount}.",
                "dataSource.parameterPlan",
                Field: "Unknown",
                Comment: plan.Source));
        }
    }

    private static void AddInputIssues(
        DiagnosticRunSummary? summary,
        DiagnosticInputSet inputSet,
        List<DiagnosticDataSourceRunAnalysisIssue> issues)
    {
        // The summary total wins over the binding count. If a summary reports 0, this warning is
        // added and the per-binding loop is skipped, even when Bindings has entries.
        if ((summary?.InputTotalCount ?? inputSet.Bindings.Count) == 0)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.input.none",
                "Источник данных не сформировал входы диагностики.",
                "dataSource.inputSet"));

            return;
        }

        foreach (var binding in inputSet.Bindings)
        {
            // Severity is worked out before the Ready check. Ready falls into the Info arm but is
            // skipped just below. Any other unlisted status produces an Info issue with the code
            // datasource.input.info.
            var severity = binding.Status switch
            {
                DiagnosticInputStatus.MissingData => DiagnosisParameterImportIssueSeverity.Warning,
                DiagnosticInputStatus.ManualInputRequired => DiagnosisParameterImportIssueSeverity.Warning,
                DiagnosticInputStatus.Unsupported => DiagnosisParameterImportIssueSeverity.Error,
                DiagnosticInputStatus.UnresolvedRouteItem => DiagnosisParameterImportIssueSeverity.Error,
                _ => DiagnosisParameterImportIssueSeverity.Info
            };

            if (binding.Status == DiagnosticInputStatus.Ready)
                continue;

            // Input issues carry no parameter id. They are located by the binding's route item id
            // and tag address, and the binding kind name goes into Field.
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                severity,
                binding.Status switch
                {
                    DiagnosticInputStatus.MissingData => "datasource.input.missing",
                    DiagnosticInputStatus.ManualInputRequired => "datasource.input.manual",
                    DiagnosticInputStatus.Unsupported => "datasource.input.unsupported",
                    DiagnosticInputStatus.UnresolvedRouteItem => "datasource.input.unresolved",
                    _ => "datasource.input.info"
                },
                binding.Comment,
                "dataSource.inputSet",
                DiagnosisParameterId: null,
                DiagnosisParameterName: null,
                RouteItemId: binding.RouteItem.Id,
                TagAddr: binding.RouteItem.TagAddr,
                Field: binding.Kind.ToString()));
        }
    }

    private static void AddStateIssues(
        DiagnosticRunSummary? summary,
        IReadOnlyList<DiagnosticStateRecord> states,
        DiagnosticCalculationTrace? trace,
        List<DiagnosticDataSourceRunAnalysisIssue> issues)
    {
        // Uses the same fallback chain as the state total in Analyze, so the "no states" warning
        // agrees with the reported count.
        var stateTotal = summary?.StateTotalCount ?? trace?.StateTotalCount ?? states?.Count ?? 0;

        if (stateTotal == 0)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.state.none",
                "Расчет не сформировал диагностические состояния.",
                "dataSource.result"));

            return;
        }

        // A null states list is treated as empty. When the counts are non-zero but no detailed
        // records exist, no per-record issues are produced.
        foreach (var state in states ?? [])
        {
            if (state.Status == DiagnosticStateStatus.Calculated)
                continue;

            // Unsupported and unresolved states are errors, and every other non-calculated status
            // is a warning. This differs from inputs, where an unlisted status falls back to Info.
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                state.Status is DiagnosticStateStatus.Unsupported or DiagnosticStateStatus.UnresolvedRouteItem
                    ? DiagnosisParameterImportIssueSeverity.Error
                    : DiagnosisParameterImportIssueSeverity.Warning,
                state.Status switch
                {
                    DiagnosticStateStatus.MissingData => "datasource.state.missing",
                    DiagnosticStateStatus.ManualInputRequired => "datasource.state.manual",
                    DiagnosticStateStatus.Unsupported => "datasource.state.unsupported",
                    DiagnosticStateStatus.UnresolvedRouteItem => "datasource.state.unresolved",
                    _ => "datasource.state.info"
                },
                state.Comment,
                "dataSource.states",
                state.DiagnosisParameterId,
                state.DiagnosisParameterName,
                state.RouteItemId,
                state.TagAddr,
                Field: state.Status.ToString()));
        }

        // Covers counts without details. For example, a summary with a missing count of 3 and null
        // states yields one inferred warning. A zero state total has already returned above, so
        // this check never runs in that case.
        if ((summary?.StateMissingCount ?? trace?.StateMissingCount ?? 0) > 0 &&
            (states is null || states.Count == 0))
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "datasource.state.missing.inferred",
                "Сводка сообщает о missing-состояниях, но детальные states отсутствуют.",
                "dataSource.summary"));
        }
    }

    private static void AddAlgorithmIssues(
        DiagnosticProcessorAlgorithmPlanReport algorithmReport,
        DiagnosticCalculationTrace? trace,
        List<DiagnosticDataSourceRunAnalysisIssue> issues)
    {
        // Only fallback or unsupported usages become issues. When both flags are set, the
        // unsupported flag decides, giving an Error with the unsupported code.
        foreach (var usage in algorithmReport.Usages)
        {
            if (!usage.IsFallback && !usage.IsUnsupported)
                continue;

            // The raw algorithm text goes into Field. Profile, value name and resolution are
            // packed into a single key=value comment string.
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                usage.IsUnsupported
                    ? DiagnosisParameterImportIssueSeverity.Error
                    : DiagnosisParameterImportIssueSeverity.Warning,
                usage.IsUnsupported
                    ? "datasource.algorithm.unsupported"
                    : "datasource.algorithm.fallback",
                usage.Comment,
                "dataSource.algorithmReport",
                DiagnosisParameterId: usage.DiagnosisParameterId,
                DiagnosisParameterName: usage.ParameterName,
                RouteItemId: null,
                TagAddr: null,
                Field: usage.RawAlgorithm,
                Comment: $"profile={usage.ProfileKind}; value={usage.ValueName}; resolution={usage.Resolution}"));
        }

        // The trace count is preferred over the report count. The inferred error is added only
        // when the report has no usages at all, so it never duplicates the per-usage issues above.
        var expectedUnsupported = trace?.AlgorithmUnsupportedCount ?? algorithmReport.UnsupportedCount;
        if (expectedUnsupported > 0 && algorithmReport.Usages.Count == 0)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Error,
                "datasource.algorithm.unsupported.inferred",
                $"Trace сообщает о неподдержанных алгоритмах: {expectedUnsupported}.",
                "dataSource.trace"));
        }
    }

    private static void AddStorageIssues(
        bool stored,
        List<DiagnosticDataSourceRunAnalysisIssue> issues)
    {
        // An unsaved result is reported only as Info, and the message states that this is expected
        // with --no-store.
        if (!stored)
        {
            issues.Add(new DiagnosticDataSourceRunAnalysisIssue(
                DiagnosisParameterImportIssueSeverity.Info,
                "datasource.storage.notStored",
                "Результат не был сохранен в историю диагностики. Для --no-store это ожидаемо.",
                "dataSource.storage"));
        }
    }
}

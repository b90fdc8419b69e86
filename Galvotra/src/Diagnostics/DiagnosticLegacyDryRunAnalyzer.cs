namespace Galvotra.Diagnostics;

/// <summary>
/// Counts and issues of one offline dry run: validation and compatibility issues, states that were not
/// calculated, inputs that were not ready and algorithm fallbacks, with the diagnosis summary, quality,
/// sanity check and live preflight built from them.
/// </summary>
public static class DiagnosticLegacyDryRunAnalyzer
{
    /// <summary>
    /// Counts from the run summary take precedence over values recomputed here, so the counts and
    /// the Issues list can disagree.
    /// </summary>
    public static DiagnosticLegacyDryRunAnalysis Analyze(DiagnosticLegacyDryRunResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var run = result.Result;
        // Null states count as empty, so no state issues are added and the state counts fall back
        // to 0.
        var states = run.States ?? [];
        var summary = run.Summary;
        var trace = run.CalculationTrace;
        var algorithmReport = run.AlgorithmReport ?? DiagnosticProcessorAlgorithmPlanReport.Empty;
        // The aggregation is recomputed from the states only when the run carries none.
        var aggregation = run.StateAggregation ?? DiagnosticStateAggregator.Aggregate(states, 5);
        var issues = new List<DiagnosticLegacyDryRunAnalysisIssue>();

        // Validation issues carry no parameter name or route identifiers.
        foreach (var issue in result.ValidationReport.Issues)
            issues.Add(new(issue.Severity, issue.Code, issue.Message, "validation", issue.DiagnosisParameterId, Field: issue.Field));

        foreach (var issue in result.CompatibilityReport.Issues)
            issues.Add(new(issue.Severity, issue.Code, issue.Message, "compatibility", issue.ParameterId, issue.ParameterName,
                Field: issue.Field, Comment: issue.Expression));

        // With no trace, no input issues are produced.
        foreach (var item in trace?.Items ?? [])
        {
            if (item.InputStatus is null or DiagnosticInputStatus.Ready)
                continue;
            // Missing and manual inputs are Warnings, while unresolved and any other non-ready
            // status are Errors. trace is non-null here because the items came from it.
            issues.Add(new(
                item.InputStatus is DiagnosticInputStatus.MissingData or DiagnosticInputStatus.ManualInputRequired
                    ? DiagnosisParameterImportIssueSeverity.Warning
                    : DiagnosisParameterImportIssueSeverity.Error,
                item.InputStatus switch
                {
                    DiagnosticInputStatus.MissingData => "diagnose.input.missing",
                    DiagnosticInputStatus.ManualInputRequired => "diagnose.input.manual",
                    DiagnosticInputStatus.UnresolvedRouteItem => "diagnose.input.unresolved",
                    _ => "diagnose.input.unsupported"
                },
                $"Вход {item.InputKind} параметра: {DiagnosticDiesTerminology.InputStatusName(item.InputStatus.Value)}.",
                "dryRun.inputs",
                item.DiagnosisParameterId,
                item.DiagnosisParameterName,
                trace.DiagnosticRouteId,
                item.RouteItemId,
                item.TagAddr,
                item.ProcessorName,
                item.Comment));
        }

        // Same severity split as for inputs. The route id comes from the trace and is null when
        // there is no trace.
        foreach (var state in states.Where(x => x.Status != DiagnosticStateStatus.Calculated))
            issues.Add(new(
                state.Status is DiagnosticStateStatus.MissingData or DiagnosticStateStatus.ManualInputRequired
                    ? DiagnosisParameterImportIssueSeverity.Warning
                    : DiagnosisParameterImportIssueSeverity.Error,
                state.Status switch
                {
                    DiagnosticStateStatus.MissingData => "diagnose.state.missing",
                    DiagnosticStateStatus.ManualInputRequired => "diagnose.state.manual",
                    DiagnosticStateStatus.UnresolvedRouteItem => "diagnose.state.unresolved",
                    _ => "diagnose.state.unsupported"
                },
                $"Состояние параметра не рассчитано: {DiagnosticDiesTerminology.StateStatusName(state.Status)}.",
                "dryRun.states",
                state.DiagnosisParameterId,
                state.DiagnosisParameterName,
                trace?.DiagnosticRouteId,
                state.RouteItemId,
                state.TagAddr,
                state.ProcessorName,
                state.Comment));

        // A usage that is both fallback and unsupported is reported once, as an unsupported Error.
        foreach (var usage in algorithmReport.Usages.Where(x => x.IsFallback || x.IsUnsupported))
            issues.Add(new(
                usage.IsUnsupported ? DiagnosisParameterImportIssueSeverity.Error : DiagnosisParameterImportIssueSeverity.Warning,
                usage.IsUnsupported ? "diagnose.algorithm.unsupported" : "diagnose.algorithm.fallback",
                usage.Comment,
                "dryRun.algorithmReport",
                usage.DiagnosisParameterId,
                usage.ParameterName,
                Field: usage.ProcessorName,
                Comment: $"algorithm='{usage.RawAlgorithm}'; profile={usage.ProfileKind}; value={usage.ValueName}; resolution={usage.Resolution}"));

        // A technical conclusion carried by the run is preferred over one built from the
        // aggregation.
        var diagnosisSummary = new DiagnosticLegacyDryRunDiagnosisSummary(
            aggregation.State,
            aggregation.MaxSeverityScore,
            aggregation.CalculatedStateCount,
            aggregation.ContributingStateCount,
            aggregation.TopContributions
                .Select(x => new DiagnosticLegacyDryRunDefectSummary(x.RouteItemId, x.DiagnosisParameterId, x.Name, x.State, x.Weight, x.Exceed, x.SeverityScore, x.Reason,
                    DiagnosticLegacyDefectGroupClassifier.Resolve(x)))
                .ToArray(),
            aggregation.Comment,
            run.TechnicalConclusion ?? DiagnosticTechnicalConclusionBuilder.Build(aggregation));

        // Input totals fall back from summary to trace to 0. The missing, manual, unsupported and
        // unresolved input counts have no trace fallback, so they are 0 without a summary. State
        // counts fall back to a recount of the states. Issues with no parameter or route id sort
        // last through int.MaxValue.
        var analysis = new DiagnosticLegacyDryRunAnalysis(
            run.State,
            result.InputScalarCount,
            result.InputSpectrumCount,
            result.InputSignalCount,
            summary?.InputTotalCount ?? trace?.InputTotalCount ?? 0,
            summary?.InputReadyCount ?? trace?.InputReadyCount ?? 0,
            summary?.InputMissingCount ?? 0,
            summary?.InputManualCount ?? 0,
            summary?.InputUnsupportedCount ?? 0,
            summary?.InputUnresolvedCount ?? 0,
            summary?.StateTotalCount ?? states.Count,
            summary?.StateCalculatedCount ?? states.Count(x => x.Status == DiagnosticStateStatus.Calculated),
            summary?.StateMissingCount ?? states.Count(x => x.Status == DiagnosticStateStatus.MissingData),
            summary?.StateManualCount ?? states.Count(x => x.Status == DiagnosticStateStatus.ManualInputRequired),
            summary?.StateUnsupportedCount ?? states.Count(x => x.Status == DiagnosticStateStatus.Unsupported),
            summary?.StateUnresolvedCount ?? states.Count(x => x.Status == DiagnosticStateStatus.UnresolvedRouteItem),
            result.CompatibilityReport.ErrorCount,
            result.CompatibilityReport.WarningCount,
            result.CompatibilityReport.InfoCount,
            result.ValidationReport.ErrorCount,
            result.ValidationReport.WarningCount,
            trace?.AlgorithmFallbackCount ?? algorithmReport.FallbackCount,
            trace?.AlgorithmUnsupportedCount ?? algorithmReport.UnsupportedCount,
            diagnosisSummary,
            issues
                .OrderByDescending(x => x.Severity)
                .ThenBy(x => x.DiagnosisParameterId ?? int.MaxValue)
                .ThenBy(x => x.RouteItemId ?? int.MaxValue)
                .ThenBy(x => x.Code, StringComparer.Ordinal)
                .ToArray());

        // Sanity reads the quality, so quality is set first.
        analysis = analysis with { Quality = DiagnosticDiagnosisQualityBuilder.Build(analysis) };
        // Both builders receive the analysis with Quality set but Sanity still Unknown, so
        // Preflight does not see this sanity result.
        return analysis with
        {
            Sanity = DiagnosticDiagnosisSanityBuilder.Build(analysis),
            Preflight = DiagnosticLegacyDryRunPreflightBuilder.Build(result, analysis)
        };
    }
}

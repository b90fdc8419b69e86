/*
 * Builds a calculation trace. For each plan parameter it joins the execution state, the input
 * binding and the algorithm usage, then copies the run counts from the route, plan, inputs,
 * execution and algorithm report. Every lookup is a linear FirstOrDefault, so the first match wins
 * when there are duplicates. A missing state, binding or usage leaves the matching item fields
 * null or false.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// One trace item per parameter of the plan, with its input binding, state and algorithm usage, and the
/// counts of the whole run.
/// </summary>
public static class DiagnosticCalculationTraceBuilder
{
    public static DiagnosticCalculationTrace Build(
        DiagnosticRouteRecord route,
        DiagnosisParameterPlan plan,
        DiagnosticInputSet inputs,
        DiagnosticExecutionResult execution,
        DiagnosticProcessorAlgorithmPlanReport algorithmReport)
    {
        // Materialized once with ToArray, so the trace holds a fixed item list.
        var items = plan.Parameters.Select(parameter =>
        {
            // Null for a parameter with no state in the execution result.
            var state = execution.States.FirstOrDefault(x => x.DiagnosisParameterId == parameter.Id);
            // The binding is found through the state's route item when a state exists, else
            // through the parameter's own route item.
            var binding = inputs.Bindings.FirstOrDefault(x => x.RouteItem.Id == (state?.RouteItemId ?? parameter.RouteItemId));
            var usage = algorithmReport.Usages.FirstOrDefault(x => x.DiagnosisParameterId == parameter.Id);
            var processor = parameter.Processor;
            // Values from the state win over the parameter's. The input kind falls back to the
            // binding's kind, then to Unknown. The boolean fields record whether a value, limits,
            // limit scripts, diagnostic-point scripts and bound scripts are present. The comment
            // notes a disabled parameter only when the state has no comment.
            return new DiagnosticCalculationTraceItem(
                parameter.Id,
                parameter.Name,
                state?.RouteItemId ?? parameter.RouteItemId,
                state?.TagAddr ?? parameter.SourceTagAddr,
                state?.InputKind ?? binding?.Kind ?? ProcessorInputKind.Unknown,
                binding?.Status,
                state?.Status,
                state?.State,
                state?.Value is not null,
                parameter.LoLimit is not null || parameter.HiLimit is not null,
                !string.IsNullOrWhiteSpace(processor?.LoLimitScript) || !string.IsNullOrWhiteSpace(processor?.HiLimitScript),
                !string.IsNullOrWhiteSpace(processor?.MainDPScript) || !string.IsNullOrWhiteSpace(processor?.DPSetScript),
                !string.IsNullOrWhiteSpace(processor?.LeftBoundScript) || !string.IsNullOrWhiteSpace(processor?.RightBoundScript),
                processor?.Name,
                processor?.Algorithm,
                usage is null ? null : $"{usage.ProfileKind}:{usage.ValueName}",
                usage?.IsFallback ?? false,
                usage?.IsUnsupported ?? false,
                state?.Comment ?? (parameter.Enabled ? null : "параметр отключён"));
        }).ToArray();

        // A route with no measure route counts 0 measure items.
        return new DiagnosticCalculationTrace(
            route.Uid,
            route.Id,
            route.Items.Count,
            route.MeasureRoute?.Items.Count ?? 0,
            plan.TotalCount,
            plan.EnabledCount,
            inputs.Bindings.Count,
            inputs.ReadyCount,
            execution.States.Count,
            execution.CalculatedCount,
            execution.MissingCount,
            execution.ManualCount,
            execution.UnsupportedCount,
            algorithmReport.FallbackCount,
            algorithmReport.UnsupportedCount,
            items);
    }
}

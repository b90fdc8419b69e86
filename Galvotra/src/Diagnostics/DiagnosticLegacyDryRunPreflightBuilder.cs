/*
 * Turns a dry-run result and its import analysis into a preflight verdict for a live run. Issues
 * are gathered in a fixed order: one per dry-run state that was not calculated (or a single error
 * when there are no states), then one for any validation or compatibility errors, then one for
 * algorithm fallbacks. Error issues are then counted as blocking and warnings separately, and
 * missing-data states are tallied per input kind for the returned summary.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Whether the same parameters can run live (request-diagnosis-nats): every state not calculated, every
/// validation or compatibility error blocks; manual inputs and algorithm fallbacks only warn.
/// </summary>
public static class DiagnosticLegacyDryRunPreflightBuilder
{
    public static DiagnosticLegacyDryRunPreflight Build(DiagnosticLegacyDryRunResult result, DiagnosticLegacyDryRunAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(analysis);

        var issues = new List<DiagnosticLegacyDryRunPreflightIssue>();
        // A null state list is treated as empty, so it yields the same no-states error instead of
        // failing.
        var states = result.Result.States ?? [];
        if (states.Count == 0)
            issues.Add(new(DiagnosisParameterImportIssueSeverity.Error, "preflight.states.none", "Dry-run не дал ни одного состояния.",
                "Проверьте bindings параметров на маршрут и входы dry-run.", Source: "dryRun.states"));

        foreach (var state in states.Where(x => x.Status != DiagnosticStateStatus.Calculated))
        {
            // Only ManualInputRequired becomes a warning. MissingData, UnresolvedRouteItem,
            // Unsupported and any other non-calculated status become errors, and statuses outside
            // the three named ones share the unsupported code.
            var manual = state.Status == DiagnosticStateStatus.ManualInputRequired;
            issues.Add(new(
                manual ? DiagnosisParameterImportIssueSeverity.Warning : DiagnosisParameterImportIssueSeverity.Error,
                state.Status switch
                {
                    DiagnosticStateStatus.MissingData => "preflight.input.missing",
                    DiagnosticStateStatus.ManualInputRequired => "preflight.input.manual",
                    DiagnosticStateStatus.UnresolvedRouteItem => "preflight.input.unresolved",
                    _ => "preflight.state.unsupported"
                },
                $"{state.DiagnosisParameterName}: {DiagnosticDiesTerminology.StateStatusName(state.Status)}.",
                state.Status == DiagnosticStateStatus.MissingData
                    ? $"Перед live-диагностикой нужны данные {state.InputKind} на элементе маршрута {state.RouteItemId}."
                    : manual ? "Значение нужно ввести вручную." : "Параметр не будет рассчитан live: исправьте процессор или привязку.",
                state.InputKind,
                state.DiagnosisParameterId,
                state.DiagnosisParameterName,
                state.RouteItemId,
                state.TagAddr,
                "dryRun.states",
                state.Comment));
        }

        // One issue covers both counts, so three validation errors and one compatibility error
        // still add a single blocking entry.
        if (analysis.ValidationErrorCount > 0 || analysis.CompatibilityErrorCount > 0)
            issues.Add(new(DiagnosisParameterImportIssueSeverity.Error, "preflight.import.errors",
                $"Ошибки валидации {analysis.ValidationErrorCount}, совместимости {analysis.CompatibilityErrorCount}.",
                "Исправьте legacy-выгрузку до импорта в источник данных.", Source: "dryRun.import"));

        if (analysis.AlgorithmFallbackCount > 0)
            issues.Add(new(DiagnosisParameterImportIssueSeverity.Warning, "preflight.algorithm.fallback",
                $"Алгоритмов через fallback: {analysis.AlgorithmFallbackCount}.",
                "Live-расчёт даст то же значение схемы; сверьте его с legacy-отчётом.", Source: "dryRun.algorithmReport"));

        // Only Scalar, Spectrum and Signal missing states are tallied; a missing state of any
        // other input kind still blocks through its issue but appears in none of the three counts.
        var missing = states.Where(x => x.Status == DiagnosticStateStatus.MissingData).ToArray();
        // The run is ready only when no error issue was added; for example one missing scalar, one
        // manual input and two fallbacks give blocking 1, warnings 2, not ready.
        var blocking = issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Error);
        // Issues are sorted by descending Severity value and, within a severity, by code in
        // ordinal order, so the listing does not depend on the order of the states.
        return new DiagnosticLegacyDryRunPreflight(
            blocking == 0,
            blocking,
            issues.Count(x => x.Severity == DiagnosisParameterImportIssueSeverity.Warning),
            missing.Count(x => x.InputKind == ProcessorInputKind.Scalar),
            missing.Count(x => x.InputKind == ProcessorInputKind.Spectrum),
            missing.Count(x => x.InputKind == ProcessorInputKind.Signal),
            issues.OrderByDescending(x => x.Severity).ThenBy(x => x.Code, StringComparer.Ordinal).ToArray());
    }
}

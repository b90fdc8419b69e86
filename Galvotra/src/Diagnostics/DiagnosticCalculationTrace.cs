/*
 * Immutable summary of one diagnostic run over a route. It counts route items, parameters, inputs
 * and states by outcome, plus algorithm fallback and unsupported usages, and holds one item per
 * parameter.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Трассировка расчёта диагностики по маршруту: счётчики и записи по параметрам.
/// </summary>
public sealed record DiagnosticCalculationTrace(
    int Uid,
    int DiagnosticRouteId,
    int RouteItemCount,
    int MeasureRouteItemCount,
    int ParameterTotalCount,
    int ParameterEnabledCount,
    int InputTotalCount,
    int InputReadyCount,
    int StateTotalCount,
    int StateCalculatedCount,
    int StateMissingCount,
    int StateManualCount,
    int StateUnsupportedCount,
    int AlgorithmFallbackCount,
    int AlgorithmUnsupportedCount,
    IReadOnlyList<DiagnosticCalculationTraceItem> Items)
{
    /// <summary>
    /// Each pair is printed as done count over total, e.g. "параметры 3/5" for 3 enabled out of 5.
    /// </summary>
    public override string ToString() =>
        $"trace: параметры {ParameterEnabledCount}/{ParameterTotalCount}, входы {InputReadyCount}/{InputTotalCount}, " +
        $"состояния {StateCalculatedCount}/{StateTotalCount} (нет данных {StateMissingCount}, ручной ввод {StateManualCount}, не поддержано {StateUnsupportedCount}), " +
        $"fallback {AlgorithmFallbackCount}, unsupported {AlgorithmUnsupportedCount}";
}

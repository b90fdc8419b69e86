/*
 * Holds one parameter's archived value and threshold, the expressions and inputs behind them,
 * derived comparison figures, and a plan status with its reason.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Positional immutable record: nullable members may be absent, while names, statuses and the input
/// list are not nullable.
/// </summary>
public sealed record LegacyUnitModelUserStateComparePlanItem(
    int ParameterId,
    string ParameterName,
    int? ParameterPointNo,
    string? ParameterBlockName,
    double? ArchiveValue,
    double? ArchiveThreshold,
    string? ValueExpression,
    string? ThresholdExpression,
    string StateExpression,
    IReadOnlyList<LegacyUnitModelLegacyContextDependencyInput> ValueInputs,
    string ArchiveStateStatus,
    double? DeltaValueThreshold,
    double? ValueThresholdRatio,
    double? ExceedPercent,
    string ComparePlanStatus,
    string Reason
);

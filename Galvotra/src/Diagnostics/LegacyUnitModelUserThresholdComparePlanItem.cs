/*
 * Immutable record describing how one parameter's value, threshold and state expressions are
 * planned for comparison.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Each expression has its own plan status beside the overall ComparePlanStatus and Reason, and
/// ValueInputs and ThresholdContextVariables list the expressions' inputs.
/// </summary>
public sealed record LegacyUnitModelUserThresholdComparePlanItem(
    int ParameterId,
    string ParameterName,
    int? ParameterPointNo,
    string? ParameterBlockName,
    double? ArchiveValue,
    double? ArchiveThreshold,
    string ValueExpression,
    string ThresholdExpression,
    string StateExpression,
    IReadOnlyList<LegacyUnitModelLegacyContextDependencyInput> ValueInputs,
    IReadOnlyList<string> ThresholdContextVariables,
    string ValuePlanStatus,
    string ThresholdPlanStatus,
    string StatePlanStatus,
    string ComparePlanStatus,
    string Reason);

/*
 * Immutable record holding one parameter's evaluated threshold comparison, with value-based
 * equality from its positional members.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Nullable numbers let a row carry missing archive, inferred or group values, with the status
/// strings and Reason recording the outcome.
/// </summary>
public sealed record LegacyUnitModelUserThresholdCompareEvalItem(
    string ContextVariable,
    int ParameterId,
    string ParameterName,
    int? ParameterPointNo,
    string? ParameterBlockName,
    double? ArchiveValue,
    double? ArchiveThreshold,
    string ThresholdExpression,
    double? InferredContextValue,
    string InferenceStatus,
    string ConsistencyGroup,
    double? GroupReferenceValue,
    double? GroupDeltaAbs,
    double? GroupDeltaPercent,
    string ConsistencyStatus,
    string Reason);

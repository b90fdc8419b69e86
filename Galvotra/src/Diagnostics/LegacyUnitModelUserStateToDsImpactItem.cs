/*
 * Pairs one state with one parameter, carrying the parameter's archived figures, the binding's
 * kind, confidence and source, and an impact status with reason.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Record value equality compares all eighteen members.
/// </summary>
public sealed record LegacyUnitModelUserStateToDsImpactItem(
    int StateId,
    string StateName,
    int? StatePointNo,
    string? StateBlockName,
    int ParameterId,
    string ParameterName,
    int? ParameterPointNo,
    string? ParameterBlockName,
    double? ArchiveValue,
    double? ArchiveThreshold,
    string? ArchiveStateStatus,
    double? DeltaValueThreshold,
    double? ExceedPercent,
    string BindingKind,
    string BindingConfidence,
    string BindingSource,
    string ImpactStatus,
    string Reason
);

/*
 * Immutable positional records describe, for one user parameter, how the aliases in its formula
 * resolved to other parameters or named variables, and whether it is ready for calculation. Each
 * resolved parameter is held as its own reference record.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Status, reason and match-kind fields are plain strings rather than enums, so their allowed
/// values are not fixed by this type. Record equality compares the list members by reference, not
/// by their contents.
/// </summary>
public sealed record LegacyUnitModelUserDependencyItem(
    int ParameterId,
    string ParameterName,
    int? ParameterPointNo,
    string ParameterBlockName,
    int? ReferenceParameterId,
    string? ReferenceParameterName,
    string ReferenceMatchKind,
    string FormulaText,
    IReadOnlyList<string> DependencyAliases,
    IReadOnlyList<LegacyUnitModelUserDependencyParameterReference> ResolvedParameters,
    IReadOnlyList<string> MissingDependencyAliases,
    IReadOnlyList<string> NamedDependencyAliases,
    IReadOnlyList<LegacyUnitModelUserDependencyVariableReference> ResolvedNamedDependencies,
    IReadOnlyList<string> UnresolvedNamedDependencyAliases,
    IReadOnlyList<string> LegacyContextVariables,
    string DependencyResolutionStatus,
    IReadOnlyList<string> CalculationDependencyInputs,
    IReadOnlyList<string> CalculationContextInputs,
    string CalculationReadinessStatus,
    string CalculationReadinessReason,
    IReadOnlyList<string> Variables,
    string ResolutionStatus,
    string Reason);

/// <summary>
/// One entry of ResolvedParameters, pairing a formula alias with the parameter it matched and how
/// it matched; ProcSchemeName may be null.
/// </summary>
public sealed record LegacyUnitModelUserDependencyParameterReference(
    string Alias,
    int ParameterId,
    string ParameterName,
    int? ParameterPointNo,
    string ParameterBlockName,
    string? ProcSchemeName,
    string MatchKind);

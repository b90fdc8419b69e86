/*
 * Two immutable records describe a parameter's formula split into role expressions; each item
 * carries its fragments, and both records compare by value.
 */
namespace Galvotra.Diagnostics;

public sealed record LegacyUnitModelFormulaRoleFragment(
    string Source,
    string Role,
    string Expression,
    string Reason);

/// <summary>
/// Only ParameterId, ParameterName, the two lists and Reason are declared non-nullable.
/// </summary>
public sealed record LegacyUnitModelUserFormulaRoleItem(
    int ParameterId,
    string ParameterName,
    int? ParameterPointNo,
    string? ParameterBlockName,
    double? ParameterValue,
    double? ParameterHiLimit,
    string? FormulaText,
    string? ValueExpression,
    string? LimitExpression,
    string? StateExpression,
    string? OtherExpression,
    string? SmaxRole,
    IReadOnlyList<string> LegacyContextVariables,
    IReadOnlyList<LegacyUnitModelFormulaRoleFragment> Fragments,
    string Reason);

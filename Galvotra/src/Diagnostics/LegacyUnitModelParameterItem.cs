/*
 * Immutable diagnostic row for one legacy unit model parameter: location, value and high limit,
 * support status, matched reference, input availability and formula fragments.
 */
using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Record equality compares the lists by reference, so equal but separate lists make items unequal.
/// </summary>
public sealed record LegacyUnitModelParameterItem(
    int ParameterId,
    string Name,
    string ProcSchemeName,
    int? PointNo,
    string BlockName,
    int? TargetNo,
    double? Value,
    double? HiLimit,
    string RequiredInputKind,
    LegacyUnitModelSupportStatus SupportStatus,
    int? ReferenceParameterId,
    string ReferenceParameterName,
    string ReferenceMatchKind,
    bool InputAvailable,
    string InputAvailabilityComment,
    IReadOnlyList<string> Variables,
    string InclusionReason,
    string SupportComment,
    IReadOnlyList<string> FormulaFragments,
    IReadOnlyList<LegacyUnitModelFormulaRoleFragment> FormulaRoleFragments);

using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// One candidate found when checking legacy parameters for limit sensitivity: current value, limits,
/// distance to the high limit, the limit scripts with their variables and a suggested backend override.
/// </summary>
public sealed record LegacyLimitSensitivityCandidate(
    int ParameterId,
    string Name,
    string ProcSchemeName,
    int? PointNo,
    int? TargetNo,
    double? Value,
    double? LoLimit,
    double? HiLimit,
    double? HiRatio,
    double? DistanceToHi,
    bool IsExceeded,
    bool IsNearLimit,
    string MatchedReferenceName,
    string HiLimitScript,
    string LoLimitScript,
    IReadOnlyList<string> ScriptVariables,
    string SuggestedBackendOverride,
    string Comment);

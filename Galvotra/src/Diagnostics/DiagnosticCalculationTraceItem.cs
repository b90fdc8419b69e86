/*
 * Holds one diagnostic calculation trace entry: parameter and route identity, input and state
 * status, script flags and the chosen algorithm.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Positional record, so entries with equal fields compare equal.
/// </summary>
public sealed record DiagnosticCalculationTraceItem(
    int? DiagnosisParameterId,
    string? DiagnosisParameterName,
    int? RouteItemId,
    string? TagAddr,
    ProcessorInputKind InputKind,
    DiagnosticInputStatus? InputStatus,
    DiagnosticStateStatus? StateStatus,
    FaultState? State,
    bool HasValue,
    bool HasExplicitLimits,
    bool HasLimitScripts,
    bool HasMainScripts,
    bool HasBoundsScripts,
    string? ProcessorName,
    string? Algorithm,
    string? AlgorithmProfile,
    bool AlgorithmFallback,
    bool AlgorithmUnsupported,
    string? Comment);

using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// Record of one diagnostic calculation item together with the retained legacy algorithm.
/// </summary>
/// <param name="DiagnosisParameterId">Diagnostic parameter configuration ID.</param>
/// <param name="DiagnosisParameterName">Diagnostic parameter name.</param>
/// <param name="ParameterKind">Diagnostic parameter kind.</param>
/// <param name="ProcScheme">Legacy processing algorithm.</param>
/// <param name="ProcFlags">Legacy algorithm flags bit mask.</param>
/// <param name="RouteItemId">Input route item ID.</param>
/// <param name="TagAddr">Input tag address.</param>
/// <param name="InputKind">Calculation input kind.</param>
/// <param name="InputStatus">Input status.</param>
/// <param name="StateStatus">Diagnosis state status.</param>
/// <param name="State">Calculated state value.</param>
/// <param name="HasValue">Whether the state value exists.</param>
/// <param name="HasExplicitLimits">Whether explicit state limits exist.</param>
/// <param name="HasLimitScripts">Whether limit scripts exist.</param>
/// <param name="HasMainScripts">Whether main script exists.</param>
/// <param name="HasBoundsScripts">Whether bounds scripts exist.</param>
/// <param name="ProcessorName">Algorithm processor name.</param>
/// <param name="Algorithm">Retained legacy algorithm name.</param>
/// <param name="AlgorithmProfile">Algorithm parameter profile.</param>
/// <param name="AlgorithmFallback">Whether special degrade logic was used.</param>
/// <param name="AlgorithmUnsupported">Whether limit algorithm is unknown.</param>
/// <param name="Status">Coverage verdict.</param>
/// <param name="CoverageCodes">Stable coverage codes.</param>
/// <param name="Comment">Human-readable coverage comment.</param>
public sealed record DiagnosticLegacyCoverageItem(
    int? DiagnosisParameterId,
    string DiagnosisParameterName,
    DiagnosisParameterKind? ParameterKind,
    LegacyProcScheme? ProcScheme,
    long? ProcFlags,
    int? RouteItemId,
    string TagAddr,
    ProcessorInputKind InputKind,
    DiagnosticInputStatus? InputStatus,
    DiagnosticStateStatus? StateStatus,
    FaultState? State,
    bool HasValue,
    bool HasExplicitLimits,
    bool HasLimitScripts,
    bool HasMainScripts,
    bool HasBoundsScripts,
    string ProcessorName,
    string Algorithm,
    string AlgorithmProfile,
    bool AlgorithmFallback,
    bool AlgorithmUnsupported,
    DiagnosticLegacyCoverageStatus Status,
    IReadOnlyList<string> CoverageCodes,
    string Comment);

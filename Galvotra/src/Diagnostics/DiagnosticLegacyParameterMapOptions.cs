/*
 * Immutable mapping settings: a top count of 200, plus ratio and absolute value tolerances.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyParameterMapOptions(
    int TopCount = 200,
    double ValueToleranceRatio = 0.05,
    double ValueToleranceAbsolute = 0.05);

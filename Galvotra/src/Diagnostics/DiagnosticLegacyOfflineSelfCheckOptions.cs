/*
 * Immutable settings record for an offline self-check. Date defaults to null, and every Include
 * flag defaults to true.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyOfflineSelfCheckOptions(
    int Uid = 9001,
    int DiagnosticRouteId = 7001,
    DateTimeOffset? Date = null,
    int SampleCount = 64,
    int UpperFreq = 100,
    bool IncludeScalar = true,
    bool IncludeSpectrum = true,
    bool IncludeSignal = true,
    double Tolerance = 1e-9,
    bool IncludeTrace = true);

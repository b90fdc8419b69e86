/*
 * Counts of candidates, raw non-finite samples and dumped items, plus an optional unit ID and time
 * bounds held as strings.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDat1PackedDataDumpSummary(
    int CandidateCount,
    int RawNonFiniteSampleCount,
    int DumpedItemCount,
    string? UnitId,
    string? EarliestMeasurementTime,
    string? LatestMeasurementTime)
{
}

/*
 * Holds twelve integer counts as an immutable positional record, so two summaries compare equal
 * only when every count matches.
 */
namespace Galvotra.Diagnostics;

public sealed record LegacyDiesDictionarySummary(
    int ReferenceParameterCount,
    int ReferenceStateCount,
    int BearingCount,
    int BearingTypeCount,
    int BearingFirmCount,
    int ConfigBearingCount,
    int UnitCount,
    int RouteItemCount,
    int AcousticCount,
    int DiagnosisCount,
    int DParamCount,
    int DStateCount);

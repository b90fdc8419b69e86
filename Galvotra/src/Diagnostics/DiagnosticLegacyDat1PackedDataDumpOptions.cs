/*
 * Dump settings, defaulting to 64 items, 32 context bytes and null inspection options.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDat1PackedDataDumpOptions(
    int MaxItems = 64,
    int ContextBytes = 32,
    DiagnosticLegacyDat1InspectionOptions? InspectionOptions = null)
{
}

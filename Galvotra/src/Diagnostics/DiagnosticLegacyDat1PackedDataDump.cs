/*
 * Carries a dump's source name, optional archive entry name, summary, items and recommendation
 * texts.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyDat1PackedDataDump(
    string SourceName,
    string? ArchiveEntryName,
    DiagnosticLegacyDat1PackedDataDumpSummary Summary,
    IReadOnlyList<DiagnosticLegacyDat1PackedDataDumpItem> Items,
    IReadOnlyList<string> Recommendations)
{
}

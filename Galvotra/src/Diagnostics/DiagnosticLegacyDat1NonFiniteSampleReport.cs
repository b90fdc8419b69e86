/*
 * Pairs a count of non-finite samples with a read-only list of them.
 */
namespace Galvotra.Diagnostics;

internal sealed record DiagnosticLegacyDat1NonFiniteSampleReport(
    int Count,
    IReadOnlyList<DiagnosticLegacyDat1NonFiniteSample> Samples)
{
}

/*
 * Immutable record bundling optional ids, a date and input lists.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Every parameter defaults to null; Spectra and Signals share one element type.
/// </summary>
public sealed record DiagnosticLegacyDryRunInput(
    int? Uid = null,
    int? DiagnosticRouteId = null,
    DateTimeOffset? Date = null,
    IReadOnlyList<DiagnosticLegacyDryRunScalarInput>? Scalars = null,
    IReadOnlyList<DiagnosticLegacyDryRunSamplesInput>? Spectra = null,
    IReadOnlyList<DiagnosticLegacyDryRunSamplesInput>? Signals = null);

/*
 * Immutable records for importing one batch of diagnosis parameters together with their route
 * bindings, and the saved counts an import reports back.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosisParameterImportBatch(
    int Uid,
    IReadOnlyList<DiagnosisParameterRecord> Parameters,
    IReadOnlyList<DiagnosisRouteParameterBinding> Bindings,
    string Source = "legacy-dies");

public sealed record DiagnosisRouteParameterBinding(
    int DiagnosisParameterId,
    int DiagnosticRouteId,
    int? RouteItemId = null,
    string? SourceTagAddr = null,
    int SortOrder = 0);

public sealed record DiagnosisParameterImportResult(
    int ParametersSaved,
    int BindingsSaved);

/*
 * Holds one unsupported legacy finding with its severity, code, source and message, plus optional
 * location details.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// OccurrenceCount defaults to one when omitted.
/// </summary>
public sealed record DiagnosticLegacyUnsupportedItem(
    DiagnosisParameterImportIssueSeverity Severity,
    string Code,
    string Source,
    string Message,
    int? DiagnosisParameterId = null,
    string? DiagnosisParameterName = null,
    int? RouteItemId = null,
    string? Field = null,
    string? Expression = null,
    string? Comment = null,
    int OccurrenceCount = 1);

/*
 * Immutable records for a chosen set of legacy samples and for legacy SQL-dump analysis settings.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacySampleSelection(
    IReadOnlyList<MeasurementSamplesRecord> Records,
    string? Comment);

/// <summary>
/// Every parameter has a default, so this record can be created with no arguments.
/// </summary>
public sealed record DiagnosticLegacySqlDumpAnalyzeOptions(
    string? SourcePath = null,
    string? UnitId = null,
    int? DiagnosisId = null,
    int TopCount = 25);

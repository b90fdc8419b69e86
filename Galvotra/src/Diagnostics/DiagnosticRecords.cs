namespace Galvotra.Diagnostics;

/// <summary>
/// Binding from a compiled route item input to concrete Diagnostic
/// measurement records.
/// </summary>
public sealed record DiagnosticInputBinding(
    RouteItem RouteItem,
    ProcessorInputKind Kind,
    UnitChannelKey? ChannelKey,
    IReadOnlyList<ArchiveRecord> ArchiveRecords,
    IReadOnlyList<MeasurementSamplesRecord> SampleRecords,
    DiagnosticInputStatus Status,
    string Comment)
{
    /// <summary>
    /// True when either list holds a record. Status is not consulted, so a binding built through
    /// the constructor can report data under any status.
    /// </summary>
    public bool HasData => this.ArchiveRecords.Count > 0 || this.SampleRecords.Count > 0;

    /// <summary>
    /// Used when the route item input could not be resolved. The channel key is left null and both
    /// record lists are empty.
    /// </summary>
    public static DiagnosticInputBinding Unresolved(RouteItem item, ProcessorInputKind kind, string comment)
    {
        return new DiagnosticInputBinding(
            item,
            kind,
            default,
            Array.Empty<ArchiveRecord>(),
            Array.Empty<MeasurementSamplesRecord>(),
            DiagnosticInputStatus.UnresolvedRouteItem,
            comment);
    }

    public static DiagnosticInputBinding Unsupported(
        RouteItem item,
        ProcessorInputKind kind,
        UnitChannelKey? key,
        string comment)
    {
        return new DiagnosticInputBinding(
            item,
            kind,
            key,
            Array.Empty<ArchiveRecord>(),
            Array.Empty<MeasurementSamplesRecord>(),
            DiagnosticInputStatus.Unsupported,
            comment);
    }

    /// <summary>
    /// The kind is always Manual here, whatever the input declared, and no archive data is
    /// attached.
    /// </summary>
    public static DiagnosticInputBinding Manual(RouteItem item, UnitChannelKey? key, string comment)
    {
        return new DiagnosticInputBinding(
            item,
            ProcessorInputKind.Manual,
            key,
            Array.Empty<ArchiveRecord>(),
            Array.Empty<MeasurementSamplesRecord>(),
            DiagnosticInputStatus.ManualInputRequired,
            comment);
    }

    /// <summary>
    /// An empty list still yields a binding, marked MissingData instead of failing. The records
    /// argument must not be null, since its Count is read. Three records give Ready and a comment
    /// carrying the count 3.
    /// </summary>
    public static DiagnosticInputBinding Scalar(
        RouteItem item,
        UnitChannelKey key,
        IReadOnlyList<ArchiveRecord> records)
    {
        return new DiagnosticInputBinding(
            item,
            ProcessorInputKind.Scalar,
            key,
            records,
            Array.Empty<MeasurementSamplesRecord>(),
            records.Count == 0
                ? DiagnosticInputStatus.MissingData
                : DiagnosticInputStatus.Ready,
            records.Count == 0 ? "нет архивных скалярных данных" : $"архивных значений: {records.Count}");
    }

    /// <summary>
    /// Same status rule as Scalar, but the caller picks the kind, so sample inputs of several kinds
    /// share this factory.
    /// </summary>
    public static DiagnosticInputBinding Samples(
        RouteItem item,
        ProcessorInputKind kind,
        UnitChannelKey key,
        IReadOnlyList<MeasurementSamplesRecord> records)
    {
        return new DiagnosticInputBinding(
            item,
            kind,
            key,
            Array.Empty<ArchiveRecord>(),
            records,
            records.Count == 0
                ? DiagnosticInputStatus.MissingData
                : DiagnosticInputStatus.Ready,
            records.Count == 0 ? "нет векторных измерений" : $"измерений: {records.Count}");
    }
}

/// <summary>
/// Criteria for discovering unknown scalar blocks inside a legacy Diagnostic
/// acoustic payload. The optional expected values are user supplied.
/// </summary>
public sealed record DiagnosticLegacyAcousticScalarScanOptions(
    DiagnosticLegacyDat1InspectionOptions? InspectionOptions = null,
    double ValueTolerance = 0.001,
    int MaxRawValueHits = 200,
    IReadOnlyList<double>? ExpectedValues = null);

/// <summary>
/// Read-only result for unknown acoustic scalar discovery.
/// </summary>
public sealed record DiagnosticLegacyAcousticScalarScanReport(
    string SourceName,
    string? ArchiveEntryName,
    long FileSize,
    string FormatHint,
    DiagnosticLegacyAcousticScalarScanSummary Summary,
    IReadOnlyList<DiagnosticLegacyAcousticScalarCandidate> ScalarCandidates,
    IReadOnlyList<DiagnosticLegacyAcousticRawValueHit> RawValueHits,
    IReadOnlyList<string> Recommendations);

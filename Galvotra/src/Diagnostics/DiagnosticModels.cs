/*
 * Immutable records carry diagnostic results: a harmonic peak with its sample window, one stored
 * run of a diagnostic route with optional trace, timing and source data, and a route's input
 * bindings over a time range, summarised by status.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticHarmonicPeak(
    int No,
    double Frequency,
    double Amplitude,
    int Index,
    int WindowLeft,
    int WindowRight);

/// <summary>
/// Every parameter after Comment defaults to null, so callers can leave out the trailing ones.
/// </summary>
public sealed record DiagnosticHistoryPoint(
    int Uid,
    int DiagnosticRouteId,
    DateTimeOffset Date,
    FaultState State,
    IReadOnlyList<DiagnosticStateRecord> States,
    DiagnosticRunSummary Summary,
    string? Comment,
    DiagnosticCalculationTrace? CalculationTrace = null,
    long? MeasurementId = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? CompletedAt = null,
    double? Deterioration = null,
    bool? Alarm = null,
    IReadOnlyList<ArchiveRecord>? SourcePoints = null,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Ts and Status are read-only aliases that return Date and State.
    /// </summary>
    public DateTimeOffset Ts => Date;
    public FaultState Status => State;
}

public sealed record DiagnosticInputSet(
    int Uid,
    int DiagnosticRouteId,
    DateTimeOffset From,
    DateTimeOffset Till,
    IReadOnlyList<DiagnosticInputBinding> Bindings)
{
    /// <summary>
    /// Each count scans Bindings again on every access, so ToString makes five passes.
    /// </summary>
    public int ReadyCount => Bindings.Count(x => x.Status == DiagnosticInputStatus.Ready);
    public int MissingCount => Bindings.Count(x => x.Status == DiagnosticInputStatus.MissingData);
    public int ManualCount => Bindings.Count(x => x.Status == DiagnosticInputStatus.ManualInputRequired);
    public int UnsupportedCount => Bindings.Count(x => x.Status == DiagnosticInputStatus.Unsupported);
    public int UnresolvedCount => Bindings.Count(x => x.Status == DiagnosticInputStatus.UnresolvedRouteItem);
    /// <summary>
    /// Ready is shown against the total binding count; for example, 3 ready bindings out of 5 reads
    /// as 3/5.
    /// </summary>
    public override string ToString() =>
        $"входы готовы {ReadyCount}/{Bindings.Count}, нет данных {MissingCount}, ручной ввод {ManualCount}, не разобрано {UnresolvedCount}, не поддержано {UnsupportedCount}";
}

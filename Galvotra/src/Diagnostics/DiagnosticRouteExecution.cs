/*
 * Defines immutable records for per-input diagnostic states and for the overall result of a
 * diagnostic run. The result derives counts by status from its States list, and GetComment joins
 * those counts, an optional aggregation comment and the source label into one summary.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Weight defaults to 1 and the severity fields are optional.
/// </summary>
public sealed record DiagnosticStateRecord(
    int RouteItemId,
    string TagAddr,
    ProcessorInputKind InputKind,
    UnitChannelKey? ChannelKey,
    double? Value,
    FaultState State,
    DiagnosticStateStatus Status,
    DateTimeOffset? SourceTimestamp,
    string? Comment,
    int? DiagnosisParameterId = null,
    string? DiagnosisParameterName = null,
    string? ProcessorName = null,
    double Weight = 1d,
    double? Exceed = null,
    double? SeverityScore = null,
    string? DefectGroup = null);

public sealed record DiagnosticExecutionResult(
    FaultState State,
    IReadOnlyList<DiagnosticStateRecord> States,
    string Source = "route-inputs",
    DiagnosticStateAggregationResult? Aggregation = null)
{
    /// <summary>
    /// Each count re-scans States on every access.
    /// </summary>
    public int CalculatedCount => States.Count(x => x.Status == DiagnosticStateStatus.Calculated);
    public int MissingCount => States.Count(x => x.Status == DiagnosticStateStatus.MissingData);
    public int ManualCount => States.Count(x => x.Status == DiagnosticStateStatus.ManualInputRequired);
    public int UnsupportedCount => States.Count(x => x.Status == DiagnosticStateStatus.Unsupported);
    public int UnresolvedCount => States.Count(x => x.Status == DiagnosticStateStatus.UnresolvedRouteItem);
    /// <summary>
    /// Counts states bound to a diagnosis parameter, whatever their status.
    /// </summary>
    public int ParameterStateCount => States.Count(x => x.DiagnosisParameterId.HasValue);

    public string GetComment()
    {
        // The calculated/total part always comes first; an empty list gives "0/0".
        var parts = new List<string>
        {
            $"рассчитано состояний {CalculatedCount}/{States.Count}",
        };

        // Zero counts are left out, so 3 calculated of 5 with 2 missing yields "рассчитано
        // состояний 3/5, нет данных 2, route-inputs".
        if (ParameterStateCount > 0)
            parts.Add($"по диагностическим параметрам {ParameterStateCount}");
        if (MissingCount > 0)
            parts.Add($"нет данных {MissingCount}");
        if (ManualCount > 0)
            parts.Add($"ручной ввод {ManualCount}");
        if (UnsupportedCount > 0)
            parts.Add($"не поддержано {UnsupportedCount}");
        if (UnresolvedCount > 0)
            parts.Add($"не разобрано {UnresolvedCount}");
        if (Aggregation is not null)
            parts.Add(Aggregation.Comment);

        // The source label always ends the summary.
        parts.Add(Source);
        return string.Join(", ", parts);
    }
}

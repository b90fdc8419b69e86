namespace Galvotra.Diagnostics;

/// <summary>
/// Parameters for a bounded diagnostic route run lookup.
/// </summary>
/// <param name="Uid">Optional original diagnostic route exchange Uid.</param>
/// <param name="DiagnosticRouteId">Optional route selection expiry side primary key.</param>
/// <param name="From">Optional inclusive lower boundary for <see cref="DiagnosticRunRecord.StartedAtUtc"/>.</param>
/// <param name="Till">Optional exclusive upper boundary for <see cref="DiagnosticRunRecord.StartedAtUtc"/>.</param>
/// <param name="Limit">Maximum number of run records to return.</param>
/// <param name="LatestFirst">Whether newest records should be returned first.</param>
/// <param name="IncludeStates">Whether state change material should be loaded in the same bounded set.</param>
/// <param name="IncludeCalculationTrace">Whether calculation trace material should be loaded in the same bounded set.</param>
public sealed record DiagnosticRunQuery(
    int? Uid = null,
    int? DiagnosticRouteId = null,
    DateTimeOffset? From = null,
    DateTimeOffset? Till = null,
    int Limit = DiagnosticRunQuery.DefaultLimit,
    bool LatestFirst = true,
    bool IncludeStates = true,
    bool IncludeCalculationTrace = true)
{
    /// <summary>
    /// Safe default result limit for diagnostic run queries.
    /// </summary>
    public const int DefaultLimit = 50;

    /// <summary>
    /// Maximum result limit accepted by the bounded diagnostic run query model.
    /// </summary>
    public const int MaxLimit = 500;

    /// <summary>
    /// Clamps technical query values to safe bounded query values.
    /// </summary>
    /// <returns>A normalized query with a safe positive limit.</returns>
    public DiagnosticRunQuery Normalize() => this with
    {
        Limit = Math.Clamp(Limit <= 0 ? DefaultLimit : Limit, 1, MaxLimit)
    };
}

/// <summary>
/// Result of a bounded diagnostic route run read query.
/// </summary>
/// <param name="Query">The normalized query used to produce the result.</param>
/// <param name="Runs">The loaded run materials, usually ordered latest first from storage.</param>
public sealed record DiagnosticRunQueryResult(DiagnosticRunQuery Query, IReadOnlyList<DiagnosticRunRecord> Runs)
{
    /// <summary>
    /// Count of returned run records.
    /// </summary>
    public int Count => Runs.Count;

    /// <summary>
    /// Indicates that the result may have been cut off by the normalized query limit.
    /// </summary>
    public bool IsLimited => Count >= Query.Normalize().Limit;
}

/// <summary>
/// Parameters for deleting persisted diagnostic route run material.
/// </summary>
/// <param name="Uid">Optional original diagnostic route exchange Uid.</param>
/// <param name="DiagnosticRouteId">Optional route selection expiry side primary key.</param>
/// <param name="OlderThan">Upper boundary for <see cref="DiagnosticRunRecord.StartedAtUtc"/>.</param>
/// <param name="From">Lower boundary for <see cref="DiagnosticRunRecord.StartedAtUtc"/>.</param>
/// <param name="Till">Upper boundary for <see cref="DiagnosticRunRecord.StartedAtUtc"/>.</param>
/// <param name="Limit">Maximum number of run rows to select per execution.</param>
/// <param name="IncludeCompatibleHistory">Whether non-active runs and old latest-per-diagnostic support rows should be pruned.</param>
/// <param name="DryRun">Whether matching material should only be counted.</param>
public sealed record DiagnosticRunCleanupQuery(
    int? Uid = null,
    int? DiagnosticRouteId = null,
    DateTimeOffset? OlderThan = null,
    DateTimeOffset? From = null,
    DateTimeOffset? Till = null,
    int Limit = DiagnosticRunCleanupQuery.DefaultLimit,
    bool IncludeCompatibleHistory = true,
    bool DryRun = false)
{
    /// <summary>
    /// Safe default row limit per cleanup execution.
    /// </summary>
    public const int DefaultLimit = 10_000;

    /// <summary>
    /// Maximum row limit accepted by a single cleanup execution.
    /// </summary>
    public const int MaxLimit = 100_000;

    /// <summary>
    /// Whether the query bounds run time from above (olderThan or till).
    /// </summary>
    public bool HasTimeBoundary => OlderThan.HasValue || Till.HasValue;

    /// <summary>
    /// Clamps the technical limit to a safe positive execution size.
    /// </summary>
    /// <returns>A normalized cleanup query.</returns>
    public DiagnosticRunCleanupQuery Normalize() => this with
    {
        Limit = Math.Clamp(Limit <= 0 ? DefaultLimit : Limit, 1, MaxLimit)
    };
}

/// <summary>
/// Count summary produced by a diagnostic route run cleanup execution.
/// </summary>
/// <param name="Query">The normalized cleanup query used to produce the result.</param>
/// <param name="MatchedRuns">Number of runs matched by the cleanup filters.</param>
/// <param name="MatchedStates">Number of run state rows matched through those selected runs.</param>
/// <param name="MatchedTraceItems">Number of trace item rows matched through those selected runs.</param>
/// <param name="MatchedCompatibleHistoryRows">Number of compatible latest-per-diagnostic support rows matched through those selected runs.</param>
/// <param name="DeletedRuns">Number of run rows deleted; zero for a dry run.</param>
/// <param name="DeletedStates">Number of state rows deleted; zero for a dry run.</param>
/// <param name="DeletedTraceItems">Number of trace item rows deleted; zero for a dry run.</param>
/// <param name="DeletedCompatibleHistoryRows">Number of compatible history support rows deleted; zero for a dry run.</param>
public sealed record DiagnosticRunCleanupResult(
    DiagnosticRunCleanupQuery Query,
    long MatchedRuns,
    long MatchedStates,
    long MatchedTraceItems,
    long MatchedCompatibleHistoryRows,
    long DeletedRuns,
    long DeletedStates,
    long DeletedTraceItems,
    long DeletedCompatibleHistoryRows)
{
    /// <summary>Indicates that the execution counted material without deleting it.</summary>
    public bool DryRun => Query.DryRun;

    /// <summary>Total number of rows matched across all cleanup material kinds.</summary>
    public long MatchedTotal => MatchedRuns + MatchedStates + MatchedTraceItems + MatchedCompatibleHistoryRows;

    /// <summary>Total number of rows deleted across all cleanup material kinds.</summary>
    public long DeletedTotal => DeletedRuns + DeletedStates + DeletedTraceItems + DeletedCompatibleHistoryRows;
}

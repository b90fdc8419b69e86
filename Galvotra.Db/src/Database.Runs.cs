/*
 * Reads, writes and purges diagnosis run history: a diagnosis_run row per run, with child rows in
 * diagnosis_state and diagnosis_calculation_trace_item, and summary and trace stored as JSON. None
 * of these methods calls Run, so callers must already be on the main thread. Reads map database
 * row types to records, parsing JSON columns with the shared Json.Options; writes serialize with
 * the same options.
 */
using System.Text.Json;
using LinqToDB;
using LinqToDB.Data;
using Galvotra.Diagnostics;

namespace Galvotra.Db;

public partial class Database
{
    /// <summary>The runs of a route between from and till inclusive, oldest first.</summary>
    private IReadOnlyList<DiagnosticRunRecord> LoadDiagnosticRuns(int uid, int diagnosticRouteId, DateTimeOffset from, DateTimeOffset till)
        => LoadDiagnosticRuns(new DiagnosticRunQuery(uid, diagnosticRouteId, from, till, int.MaxValue, LatestFirst: false), tillInclusive: true);

    /// <summary>Reads diagnosis_run rows, with their diagnosis_state rows, as the query asks. Runs on the main thread.</summary>
    private IReadOnlyList<DiagnosticRunRecord> LoadDiagnosticRuns(DiagnosticRunQuery query, bool tillInclusive = false)
    {
        // A NULL parameter turns its condition off, so an empty query returns the oldest runs up
        // to Limit. tillInclusive only changes the till operator. Sorting on id after ts keeps
        // runs with equal timestamps in a stable order.
        var runs = MainConnection.Query<DiagnosticRunDbRow>($"""
            SELECT id, uid, diagnosis_route_id AS "DiagnosticRouteId", ts, state, summary::text AS "SummaryJson",
                   calculation_trace::text AS "CalculationTraceJson", comment, created_at AS "CreatedAt", node_guid AS "NodeGuid"
            FROM diagnosis_run
            WHERE (@uid IS NULL OR uid = @uid) AND (@routeId IS NULL OR diagnosis_route_id = @routeId)
              AND (@from IS NULL OR ts >= @from) AND (@till IS NULL OR ts {(tillInclusive ? "<=" : "<")} @till)
            ORDER BY ts {(query.LatestFirst ? "DESC" : "ASC")}, id
            LIMIT @limit
            """, new { uid = query.Uid, routeId = query.DiagnosticRouteId, from = query.From, till = query.Till, limit = query.Limit }).ToList();
        // The run ids scope the state query through ANY(@ids).
        var ids = runs.Select(x => x.Id).ToArray();
        // States are fetched only when asked for; a null lookup gives every run an empty state
        // array.
        var states = query.IncludeStates
            ? MainConnection.Query<DiagnosticStateDbRow>("""
                SELECT id, diagnosis_run_id AS "DiagnosticRunId", route_item_id AS "RouteItemId",
                       diagnosis_parameter_id AS "DiagnosisParameterId", diagnosis_parameter_name AS "DiagnosisParameterName",
                       processor_name AS "ProcessorName", tag_addr AS "TagAddr", input_kind AS "InputKind",
                       unit_channel_uid AS "UnitChannelUid", unit_channel_no AS "UnitChannelNo", value, state, status, comment,
                       source_ts AS "SourceTimestamp"
                FROM diagnosis_state WHERE diagnosis_run_id = ANY(@ids) ORDER BY id
                """, new { ids }).ToLookup(x => x.DiagnosticRunId)
            : null;
        return runs.Select(run => new DiagnosticRunRecord(
            run.Id, run.Uid, run.DiagnosticRouteId, run.Ts, (FaultState)run.State, run.Comment,
            ParseJson<DiagnosticRunSummary>(run.SummaryJson),
            states?[run.Id].Select(ToStateRecord).ToArray() ?? [],
            query.IncludeCalculationTrace ? ParseJson<DiagnosticCalculationTrace>(run.CalculationTraceJson) : null)).ToList();
    }

    /// <summary>
    /// A history point as a diagnosis_run row with a diagnosis_state row per state and a diagnosis_calculation_trace_item row per
    /// item of its trace. Runs on the main thread.
    /// </summary>
    private void InsertDiagnosticRun(DiagnosticHistoryPoint point)
    {
        // A null object stays NULL in the jsonb column instead of becoming the JSON literal null.
        static string? ToJson<T>(T? value) where T : class => value is null ? null : JsonSerializer.Serialize(value, Json.Options);
        // The run row is inserted first because its RETURNING id is the foreign value every child
        // row needs.
        var runId = MainConnection.Execute<long>("""
            INSERT INTO diagnosis_run (uid, diagnosis_route_id, ts, state, summary, calculation_trace, comment, node_guid)
            VALUES (@uid, @routeId, @ts, @state, @summary::jsonb, @trace::jsonb, @comment, @node) RETURNING id
            """, new
        {
            uid = point.Uid, routeId = point.DiagnosticRouteId, ts = point.Date, state = (short)point.State,
            summary = ToJson(point.Summary), trace = ToJson(point.CalculationTrace), comment = point.Comment, node = AppConfig.NodeGuid,
        });
        // One INSERT per state; a null comment is stored as an empty string.
        foreach (var x in point.States)
            MainConnection.Execute("""
                INSERT INTO diagnosis_state (diagnosis_run_id, route_item_id, diagnosis_parameter_id, diagnosis_parameter_name, processor_name,
                    tag_addr, input_kind, unit_channel_uid, unit_channel_no, value, state, status, source_ts, comment)
                VALUES (@runId, @routeItemId, @parameterId, @parameterName, @processorName, @tagAddr, @inputKind, @channelUid, @channelNo,
                    @value, @state, @status, @ts, @comment)
                """, new
            {
                runId, routeItemId = (long)x.RouteItemId, parameterId = x.DiagnosisParameterId, parameterName = x.DiagnosisParameterName,
                processorName = x.ProcessorName, tagAddr = x.TagAddr, inputKind = (short)x.InputKind, channelUid = x.ChannelKey?.Uid,
                channelNo = x.ChannelKey?.No, value = x.Value, state = (short)x.State, status = (short)x.Status, ts = x.SourceTimestamp,
                comment = x.Comment ?? "",
            });
        // No trace or no items inserts nothing; route item id, statuses and state may be null
        // here, unlike in diagnosis_state.
        foreach (var x in point.CalculationTrace?.Items ?? [])
            MainConnection.Execute("""
                INSERT INTO diagnosis_calculation_trace_item (diagnosis_run_id, diagnosis_parameter_id, diagnosis_parameter_name, route_item_id,
                    tag_addr, input_kind, input_status, state_status, state, has_value, has_explicit_limits, has_limit_scripts, has_main_scripts,
                    has_bounds_scripts, processor_name, algorithm, algorithm_profile, algorithm_fallback, algorithm_unsupported, comment)
                VALUES (@runId, @parameterId, @parameterName, @routeItemId, @tagAddr, @inputKind, @inputStatus, @stateStatus, @state, @hasValue,
                    @hasExplicitLimits, @hasLimitScripts, @hasMainScripts, @hasBoundsScripts, @processorName, @algorithm, @algorithmProfile,
                    @algorithmFallback, @algorithmUnsupported, @comment)
                """, new
            {
                runId, parameterId = x.DiagnosisParameterId, parameterName = x.DiagnosisParameterName, routeItemId = (long?)x.RouteItemId,
                tagAddr = x.TagAddr, inputKind = (short)x.InputKind, inputStatus = (short?)x.InputStatus, stateStatus = (short?)x.StateStatus,
                state = (short?)x.State, hasValue = x.HasValue, hasExplicitLimits = x.HasExplicitLimits, hasLimitScripts = x.HasLimitScripts,
                hasMainScripts = x.HasMainScripts, hasBoundsScripts = x.HasBoundsScripts, processorName = x.ProcessorName,
                algorithm = x.Algorithm, algorithmProfile = x.AlgorithmProfile, algorithmFallback = x.AlgorithmFallback,
                algorithmUnsupported = x.AlgorithmUnsupported, comment = x.Comment ?? "",
            });
    }

    /// <summary>
    /// A channel key is built only when both the uid and the number are present; otherwise it is
    /// null.
    /// </summary>
    private static DiagnosticStateRecord ToStateRecord(DiagnosticStateDbRow x) => new(
        (int)x.RouteItemId, x.TagAddr, (ProcessorInputKind)x.InputKind,
        x is { UnitChannelUid: { } uid, UnitChannelNo: { } no } ? new UnitChannelKey(uid, no) : null,
        x.Value, (FaultState)x.State, (DiagnosticStateStatus)x.Status, x.SourceTimestamp, x.Comment,
        x.DiagnosisParameterId, x.DiagnosisParameterName, x.ProcessorName);

    /// <summary>
    /// Blank or whitespace-only JSON counts as absent and yields null instead of a parse error.
    /// </summary>
    private static T? ParseJson<T>(string? json) where T : class
        => string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, Json.Options);

    /// <summary>
    /// Counts the runs the query selects (at most Limit, oldest first), their states and trace items, and the
    /// diagnosis_history rows under the same filter; deletes them all unless DryRun. Runs on the main thread.
    /// </summary>
    private DiagnosticRunCleanupResult CleanupDiagnosticRunsCore(DiagnosticRunCleanupQuery query)
    {
        // The same filter, with its ORDER BY and LIMIT, is applied separately to both tables. With
        // Limit 100, up to 100 runs and up to 100 history rows are selected, each oldest first.
        const string filter = """
            (@uid IS NULL OR uid = @uid) AND (@routeId IS NULL OR diagnosis_route_id = @routeId)
            AND (@olderThan IS NULL OR ts < @olderThan) AND (@from IS NULL OR ts >= @from) AND (@till IS NULL OR ts < @till)
            ORDER BY ts LIMIT @limit
            """;
        var filterParams = new
        {
            uid = query.Uid, routeId = query.DiagnosticRouteId, olderThan = query.OlderThan,
            from = query.From, till = query.Till, limit = query.Limit,
        };
        // Ids are fixed before any delete, so the counts and the deletes below refer to the same
        // rows.
        var runIds = MainConnection.Query<long>($"SELECT id FROM diagnosis_run WHERE {filter}", filterParams).ToArray();
        long[] historyIds = query.IncludeCompatibleHistory
            ? MainConnection.Query<long>($"SELECT id FROM diagnosis_history WHERE {filter}", filterParams).ToArray()
            : [];
        // Counts the child rows of the selected runs in the given table.
        long CountOfRuns(string table)
            => MainConnection.Execute<long>($"SELECT count(*) FROM {table} WHERE diagnosis_run_id = ANY(@runIds)", new { runIds });
        long Delete(string table, string column, long[] keys)
            => MainConnection.Execute($"DELETE FROM {table} WHERE {column} = ANY(@keys)", new { keys });
        long states = CountOfRuns("diagnosis_state");
        long traceItems = CountOfRuns("diagnosis_calculation_trace_item");
        // A dry run reports what would go, with all deleted counts zero.
        if (query.DryRun)
            return new(query, runIds.Length, states, traceItems, historyIds.Length, 0, 0, 0, 0);
        // States and trace items are deleted before their runs, so no child row is left referring
        // to a deleted run.
        long deletedStates = Delete("diagnosis_state", "diagnosis_run_id", runIds);
        long deletedTraceItems = Delete("diagnosis_calculation_trace_item", "diagnosis_run_id", runIds);
        // The runs and history rows are deleted while the result is built, after the child deletes
        // above.
        return new(query, runIds.Length, states, traceItems, historyIds.Length,
            Delete("diagnosis_run", "id", runIds), deletedStates, deletedTraceItems, Delete("diagnosis_history", "id", historyIds));
    }

    /// <summary>
    /// Maps a diagnosis parameter row to its record, with the processor fields nested in a
    /// ProcessorRecord. LegacyVariables are read from the source JSON, and a blank source gives
    /// null.
    /// </summary>
    private static DiagnosisParameterRecord MapDiagnosisParameterRow(DiagnosisParameterDbRow x) => new(
        x.Id, x.Name, (DiagnosisParameterKind)x.Kind, x.FulcrumNo, x.TargetNo, x.UseCount,
        x.LoLimit, x.HiLimit, x.LoLimitDefault, x.HiLimitDefault, x.Weight, x.Enabled, x.IsNot,
        new ProcessorRecord(x.ProcessorName, x.ChannelId, x.TargetEntryNo, x.UserCreated, x.ManualInput,
            x.HiLimitScript, x.LoLimitScript, x.DPSetScript, x.MainDPScript, x.Algorithm,
            x.LeftBoundScript, x.RightBoundScript, x.GearMeshFrequencyScript,
            (LegacyProcFlags)x.ProcFlags, (LegacyProcScheme)x.ProcScheme, x.Model, x.PolynomialPower),
        [], x.DiagnosticRouteId, x.RouteItemId, x.SourceTagAddr,
        LegacyVariables: ParseJson<DiagnosisParameterSourceMetadata>(x.SourceJson)?.LegacyVariables,
        DefectGroup: TryReadDiagnosisParameterDefectGroup(x.SourceJson));
}

/*
 * Reads and writes the program's stored data through linq2db, with SQL written for PostgreSQL:
 * current tag values, the tag archive, measurement samples, measure and diagnostic routes,
 * diagnosis parameters and diagnostic history points and runs. Every method hands its database
 * work to Run as a lambda, with a flag saying whether to wrap it in a transaction. Results are
 * captured in local variables inside the lambda and mapped to records after Run returns. Calls
 * that touch the diagnosis parameter or history tables first call EnsureDiagnosisParameterSchema
 * or EnsureDiagnosisHistorySchema inside the same Run.
 */
using System.Text.Json;

using LinqToDB;
using LinqToDB.Data;

using Microsoft.Extensions.Logging;

using Galvotra.Aspects;
using Galvotra.Diagnostics;
using Galvotra.Tags;

namespace Galvotra.Db;
public partial class Database : IDisposable, 
    IHubDataSource,
    IDiagnosticHistoryDataSource,
    IDiagnosticRunDataSource,
    IDiagnosticRunQueryDataSource,
    IDiagnosticRunCleanupDataSource,
    IDiagnosisParameterDataSource,
    IDiagnosisParameterImportDataSource {

    /// <summary>
    /// Writes each tag's current value into "tagData" and, on the bulk path, stamps the tags with
    /// the database's update time. A tag whose id has no row in "tagData" is not inserted; the
    /// UPDATE's join simply skips it.
    /// </summary>
    [Log(withResult: false)]
    public void UpdateTagData(IEnumerable<Tag> tags) {
        logger.LogTrace("Database.UpdateTagData: " + " started.");
        try {
            // Only a read-only collection of fewer than 5 tags goes row by row, without a
            // transaction. An empty collection takes this branch and writes nothing. A lazy
            // IEnumerable always takes the bulk path, even for one tag, since its count is not
            // known.
            if (tags is IReadOnlyCollection<Tag> coll && coll.Count < 5) {
                Run(true, () => {
                    foreach (var t in tags) {
                        UpdateSingleTagData(t);
                    }
                }, useTransaction: false);
            } else {
                // Bulk path: stage the values in the temporary table, then update "tagData" from
                // it with one joined UPDATE. For example, 10 tags give one copy of 10 rows and one
                // UPDATE.
                var copyOpts = new BulkCopyOptions() {
                    TableName = TmpTagsTableName,
                };
                const string updateSql = """
                UPDATE "tagData" SET value = src.value
                FROM "tag_data_tmp" AS src
                WHERE "tagData".id = src.id
                RETURNING "tagData"."lastUpdatedAt"
                """;
                // Declared outside the lambda so that the timestamp read inside Run is still
                // available after it returns.
                DateTimeOffset? updateTs = null;
                Run(true, () => {
                    // The staging table is emptied first so that rows from an earlier call cannot
                    // join into this UPDATE. Truncate, copy and update share one transaction.
                    this.MainConnection.Execute("TRUNCATE \"tag_data_tmp\" RESTART IDENTITY");
                    this.MainConnection.BulkCopy(copyOpts, tags.Select(TagDataRecord.FromTag));
                    // Only the first returned "lastUpdatedAt" is read, and it is applied to every
                    // tag below; this holds only if every updated row gets the same timestamp
                    // within the statement. If no row matched, updateTs stays null.
                    updateTs = this.MainConnection.Query<DateTimeOffset?>(updateSql).FirstOrDefault();
                }, useTransaction: true);
                // Tags keep their old DataLastUpdatedAt when the UPDATE matched no row.
                if (updateTs != null) {
                    foreach (var t in tags) {
                        t.DataLastUpdatedAt = updateTs.Value;
                    }
                }
            }
            logger.LogTrace("Database.UpdateTagData:  finished.");
        } catch (Exception ex) when (logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning)) {
            // The exception filter means this runs only when Warning logging is enabled; otherwise
            // the exception passes on unlogged. Either way it reaches the caller, and throw keeps
            // the original stack trace.
            logger.LogWarning(ex, "Database.UpdateTagData: " + " failed");
            throw;
        }
    }

    /// <summary>
    /// Loads values changed after ts into the given Tag objects and returns the tags that got no
    /// row. For example, with tags 1, 2 and 3 and newer rows for 1 and 3, tags 1 and 3 are updated
    /// in place and the result holds only tag 2.
    /// </summary>
    [Log(withResult: false)]
    public IDictionary<int, Tag> GetTagValuesSince(DateTimeOffset ts, params IEnumerable<Tag> tags) {
        logger.LogTrace("Database.GetTagValuesSince: " + " started.");
        try {
            // Keyed by tag Id. Passing two tags with the same Id makes the Dictionary constructor
            // throw before any query runs.
            var left = new Dictionary<int, Tag>(
                tags.Select(x => new KeyValuePair<int, Tag>(x.Id, x))
            );
            // With no tags there is nothing to query, so the empty result is returned directly.
            if (left.Count == 0) {
                return left;
            }
            // The timestamp and ids are formatted into the SQL text rather than bound.
            string sql = $"""
            SELECT * FROM "tagData" WHERE "lastUpdatedAt" > '{ts:O}' AND id IN (
            {string.Join(',', left.Keys)}
            )
            """;
            this.Run(true, () => {
                foreach (var x in this.MainConnection.Query<TagDataRecord>(sql)) {
                    // Each returned row removes its tag, so a second row for the same id, or a row
                    // for an id that was never asked for, throws.
                    if (!left.Remove(x.Id, out var t))
                        throw new ApplicationException($"Got unexpected tag from DB, ID {x.Id} was not requested");
                    // A NULL value in the database sets Value to null; anything else is parsed by
                    // the tag's own value type.
                    t.Value = x.Value == null ? null : t.ValueType.ConvertFromString(x.Value);
                    t.DataLastUpdatedAt = x.LastUpdatedAt;
                }
            }, useTransaction: false);
            logger.LogTrace("Database.GetTagValuesSince:  finished.");
            // Only tags that got no newer row are left at this point.
            return left;
        } catch (Exception ex) when (logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning)) {
            logger.LogWarning(ex, "Database.GetTagValuesSince: " + " failed");
            throw;
        }
    }

    /// <summary>
    /// Uses the earliest DateTimeOffset so that the time filter admits every row with a later
    /// lastUpdatedAt. The result again holds the tags that got no row.
    /// </summary>
    public IDictionary<int, Tag> GetTagValues(params IEnumerable<Tag> tags) => GetTagValuesSince(DateTimeOffset.MinValue, tags);

    [Log(withResult: false)]
    public void SendToArchive(IEnumerable<ArchiveRecord> arcRecords) {
        logger.LogTrace("Database.SendToArchive: " + " started.");
        try {
            // Copies the records straight into "archive" without a transaction and returns
            // nothing.
            var opts = new BulkCopyOptions(TableName: "archive");
            Run(true, () => {
                MainConnection.BulkCopy(opts, arcRecords);
            }, useTransaction: false);
            logger.LogTrace("Database.SendToArchive:  finished.");
        } catch (Exception ex) when (logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning)) {
            logger.LogWarning(ex, "Database.SendToArchive: " + " failed");
            throw;
        }
    }

    /// <summary>
    /// Returns archive rows for one unit channel whose ts lies in [from, to], bounds included,
    /// optionally filtered by quality and capped by limit. Without a limit no ORDER BY is added, so
    /// the row order is whatever the database returns.
    /// </summary>
    public List<ArchiveRecord> GetArchive(int uid, int unitChannelNo, DateTimeOffset from, DateTimeOffset to, int? quality = null, int? limit = null) {
        string sql = """
            SELECT * FROM archive
            WHERE uid = $1
              AND "unitChannelNo" = $2
              AND ts BETWEEN $3 AND $4
            """;
        // Positional parameters $1..$4 are fixed. Each optional filter takes the next number from
        // the current list size.
        List<DataParameter> sqlParams = [
            new() { Value = uid },
            new() { Value = unitChannelNo },
            new() { Value = from },
            new() { Value = to },
        ];
        if (quality is not null) {
            // With quality set this becomes "$5". If limit is also set, it then becomes "$6"; with
            // limit alone it is "$5".
            sql += $" AND quality = ${sqlParams.Count + 1}";
            sqlParams.Add(new DataParameter { Value = quality });
        }
        if (limit is not null) {
            // ORDER BY must come before LIMIT, so the newest rows in the range are kept, as in
            // GetMeasurementSamples.
            sql += $" ORDER BY ts DESC LIMIT ${sqlParams.Count + 1}";
            sqlParams.Add(new DataParameter { Value = limit });
        }
        List<ArchiveRecord> res = [];
        Run(true, () => {
            // ArchiveRecord has two constructors, so rows are read by hand in the column order of the table.
            res = MainConnection.Query(r => new ArchiveRecord(r.GetInt64(0), r.GetInt32(1), r.GetInt32(2),
                r.GetFieldValue<DateTimeOffset>(3), r.IsDBNull(4) ? null : r.GetString(4), r.GetInt32(5)),
                sql, sqlParams.ToArray()).ToList();
        }, useTransaction: false);
        return res;
    }

    /// <summary>
    /// Returns measurement samples for one unit channel with ts in [from, to], always newest first,
    /// optionally filtered by acquisition type and capped by limit.
    /// </summary>
    public List<MeasurementSamplesRecord> GetMeasurementSamples(
        int uid,
        int unitChannelNo,
        DateTimeOffset from,
        DateTimeOffset to,
        AcsType? acsType = null,
        int? limit = null
    ) {
        // Each column is aliased to the matching MeasurementSamplesDbRow property name so that
        // Query can map rows by name.
        const string sql = """
                           SELECT id AS "Id",
                                  "measurementId" AS "MeasurementId",
                                  uid AS "UnitId",
                                  "unitChannelNo" AS "UnitChannelNo",
                                  "deviceId" AS "DeviceId",
                                  "deviceChannelNo" AS "DeviceChannelNo",
                                  "usedDeviceProfileId" AS "UsedDeviceProfileId",
                                  ts AS "Ts",
                                  duration AS "Duration",
                                  "acsType" AS "AcsType",
                                  "acsMode" AS "AcsMode",
                                  "acsId" AS "AcsId",
                                  "upperFreq" AS "UpperFreq",
                                  "filterFreq" AS "FilterFreq",
                                  "avgCount" AS "AvgCount",
                                  "spectrumVariant" AS "SpectrumVariant",
                                  samples AS "Samples"
                           FROM "measurementSamples"
                           WHERE uid = $1
                             AND "unitChannelNo" = $2
                             AND ts BETWEEN $3 AND $4
                           """;
        List<DataParameter> sqlParams = [
            new() { Value = uid },
            new() { Value = unitChannelNo },
            new() { Value = from },
            new() { Value = to },
        ];

        var query = sql;
        if (acsType.HasValue) {
            query += $" AND \"acsType\" = ${sqlParams.Count + 1}";
            // The enum is sent as a short to compare with "acsType".
            sqlParams.Add(new DataParameter { Value = (short)acsType.Value });
        }

        // Ordering is added in every case, so a limit keeps the newest rows in the range.
        query += " ORDER BY ts DESC";
        if (limit.HasValue) {
            query += $" LIMIT ${sqlParams.Count + 1}";
            sqlParams.Add(new DataParameter { Value = limit.Value });
        }

        List<MeasurementSamplesDbRow> rows = [];
        Run(true, () => {
            rows = MainConnection.Query<MeasurementSamplesDbRow>(query, sqlParams.ToArray()).ToList();
        }, useTransaction: false);
        // Rows are turned into records after Run returns, outside any connection work.
        return rows.Select(x => x.ToRecord()).ToList();
    }

    /// <summary>
    /// Loads a route that is not soft-deleted, together with its items in id order and its measure
    /// route. Returns null when the route is missing or has deleted_at set.
    /// </summary>
    public DiagnosticRouteRecord? GetDiagnosticRoute(int diagnosticRouteId) {
        DiagnosticRouteDbRow? route = null;
        List<DiagnosisRouteItemDbRow> itemRows = [];

        Run(true, () => {
            route = MainConnection.Query<DiagnosticRouteDbRow>("""
                SELECT id AS "Id",
                       uid AS "Uid",
                       measure_route_id AS "MeasureRouteId",
                       device_id AS "DeviceId",
                       name AS "Name"
                FROM diagnosis_route
                WHERE id = $1
                  AND deleted_at IS NULL
                """,
                    new DataParameter { Value = diagnosticRouteId }
                ).FirstOrDefault();

            // This return only leaves the lambda, which skips the items query for a missing route.
            if (route is null) {
                return;
            }

            itemRows = MainConnection.Query<DiagnosisRouteItemDbRow>("""
                SELECT id AS "Id",
                       tag_addr AS "TagAddr",
                       device_path AS "DevicePath"
                FROM diagnosis_route_item
                WHERE diagnosis_route_id = $1
                ORDER BY id
                """,
                    new DataParameter { Value = diagnosticRouteId }
                ).ToList();
        }, useTransaction: false);

        // Checked again outside the lambda, since the early return inside it does not end the
        // method.
        if (route is null) {
            return null;
        }

        var items = itemRows.Select(x => new DiagnosisRouteItemRecord(
            x.Id,
            x.TagAddr,
            x.DevicePath
        )).ToArray();
        // Loaded in its own Run after the first one ends. It is null when the measure route is
        // missing or deleted, while the diagnostic route is still returned.
        var measureRoute = GetMeasureRoute(route.MeasureRouteId);

        return new DiagnosticRouteRecord(
            route.Id,
            route.Uid,
            route.MeasureRouteId,
            route.DeviceId,
            route.Name,
            items,
            measureRoute
        );
    }

    /// <summary>
    /// Returns the parameters bound to a route, ordered by binding id then parameter id. The list
    /// is empty unless the route exists, belongs to uid and is not deleted.
    /// </summary>
    public IReadOnlyList<DiagnosisParameterRecord> GetDiagnosisParameters(int uid, int diagnosticRouteId) {
        List<DiagnosisParameterDbRow> rows = [];

        Run(true, () => {
            // The schema check runs first in the same Run, so the query below can rely on the
            // columns it reads.
            EnsureDiagnosisParameterSchema();
            // COALESCE supplies defaults for NULL columns, such as weight 1, enabled true and
            // proc_scheme 1, and ProcessorName falls back to name, then to ''. The LEFT JOIN keeps
            // bindings without a route item, whose SourceTagAddr is then null.
            rows = MainConnection.Query<DiagnosisParameterDbRow>("""
                SELECT p.id AS "Id",
                       COALESCE(p.name, '') AS "Name",
                       COALESCE(p.kind, 0)::smallint AS "Kind",
                       p.fulcrum_no AS "FulcrumNo",
                       p.target_no AS "TargetNo",
                       COALESCE(p.use_count, 0) AS "UseCount",
                       p.lo_limit AS "LoLimit",
                       p.hi_limit AS "HiLimit",
                       p.lo_limit_default AS "LoLimitDefault",
                       p.hi_limit_default AS "HiLimitDefault",
                       COALESCE(p.weight, 1) AS "Weight",
                       COALESCE(p.enabled, true) AS "Enabled",
                       COALESCE(p.is_not, false) AS "IsNot",
                       COALESCE(p.processor_name, p.name, '') AS "ProcessorName",
                       p.channel_id AS "ChannelId",
                       COALESCE(p.target_entry_no, 0) AS "TargetEntryNo",
                       COALESCE(p.user_created, false) AS "UserCreated",
                       COALESCE(p.manual_input, false) AS "ManualInput",
                       p.hi_limit_script AS "HiLimitScript",
                       p.lo_limit_script AS "LoLimitScript",
                       p.dp_set_script AS "DPSetScript",
                       p.main_dp_script AS "MainDPScript",
                       p.algorithm AS "Algorithm",
                       p.left_bound_script AS "LeftBoundScript",
                       p.right_bound_script AS "RightBoundScript",
                       p.gear_mesh_frequency_script AS "GearMeshFrequencyScript",
                       COALESCE(p.proc_flags, 0)::bigint AS "ProcFlags",
                       COALESCE(p.proc_scheme, 1)::smallint AS "ProcScheme",
                       COALESCE(p.model, 0) AS "Model",
                       COALESCE(p.polynomial_power, 0) AS "PolynomialPower",
                       p.source::text AS "SourceJson",
                       rp.diagnosis_route_id AS "DiagnosticRouteId",
                       rp.diagnosis_route_item_id AS "RouteItemId",
                       ri.tag_addr AS "SourceTagAddr"
                FROM diagnosis_route_parameter rp
                JOIN diagnosis_parameter p ON p.id = rp.diagnosis_parameter_id
                LEFT JOIN diagnosis_route_item ri ON ri.id = rp.diagnosis_route_item_id
                WHERE rp.diagnosis_route_id = $1
                  AND EXISTS (
                      SELECT 1
                      FROM diagnosis_route r
                      WHERE r.id = rp.diagnosis_route_id
                        AND r.uid = $2
                        AND r.deleted_at IS NULL
                  )
                ORDER BY rp.id, p.id
                """,
                new DataParameter { Value = diagnosticRouteId },
                new DataParameter { Value = uid }
            ).ToList();
        }, useTransaction: false);

        // Each row is converted to a record by MapDiagnosisParameterRow.
        return [.. rows.Select(MapDiagnosisParameterRow)];
    }

    /// <summary>
    /// Upserts a batch of parameters and their route bindings in one explicit transaction and
    /// returns how many upsert calls were made of each kind.
    /// </summary>
    public DiagnosisParameterImportResult SaveDiagnosisParameters(DiagnosisParameterImportBatch batch) {
        var parameters = batch.Parameters.Where(x => x.Id > 0).ToArray();
        // Parameters with Id 0 or below are dropped, and only their count is logged. For example,
        // 5 parameters with one Id of 0 save 4 and log 1.
        if (parameters.Length != batch.Parameters.Count) {
            logger.LogWarning(
                "В пакете импорта диагностических параметров пропущено {count} записей без положительного Id",
                batch.Parameters.Count - parameters.Length
            );
        }

        var parameterIds = parameters.Select(x => x.Id).ToHashSet();
        // A binding is kept only when its route id is positive and its parameter survived the
        // filter above. Bindings dropped here are not logged.
        var bindings = batch.Bindings
            .Where(x => x.DiagnosticRouteId > 0 && parameterIds.Contains(x.DiagnosisParameterId))
            .ToArray();

        var savedParameters = 0;
        var savedBindings = 0;

        Run(true, () => {
            EnsureDiagnosisParameterSchema();
            // The transaction is begun here, after the schema check, rather than through Run's
            // flag. Parameters are upserted before bindings.
            using var transaction = MainConnection.BeginTransaction();
            foreach (var parameter in parameters) {
                UpsertDiagnosisParameter(batch.Uid, parameter, batch.Source);
                savedParameters++;
            }

            foreach (var binding in bindings) {
                UpsertDiagnosisRouteParameterBinding(binding);
                savedBindings++;
            }

            // If any upsert throws, this line is skipped and the transaction is disposed
            // uncommitted, so none of the batch is kept.
            transaction.Commit();
        }, useTransaction: false);

        // The counts are upsert calls made, not rows the database changed.
        return new DiagnosisParameterImportResult(savedParameters, savedBindings);
    }

    /// <summary>
    /// Loads a measure route that is not soft-deleted, with its items in id order, or returns null.
    /// It follows the same two-query pattern as GetDiagnosticRoute.
    /// </summary>
    public MeasureRouteRecord? GetMeasureRoute(int measureRouteId) {
        MeasureRouteDbRow? route = null;
        List<MeasureRouteItemDbRow> itemRows = [];

        Run(true, () => {
            route = MainConnection.Query<MeasureRouteDbRow>("""
                SELECT id AS "Id",
                       uid AS "Uid",
                       route_type_id AS "RouteTypeId"
                FROM measure_route
                WHERE id = $1
                  AND deleted_at IS NULL
                """,
                    new DataParameter { Value = measureRouteId }
                ).FirstOrDefault();

            // Leaves only the lambda; the null check after Run ends the method.
            if (route is null) {
                return;
            }

            itemRows = MainConnection.Query<MeasureRouteItemDbRow>("""
                SELECT id AS "Id",
                       tag_addr AS "TagAddr",
                       device_id AS "DeviceId",
                       device_path AS "DevicePath"
                FROM measure_route_item
                WHERE measure_route_id = $1
                ORDER BY id
                """,
                    new DataParameter { Value = measureRouteId }
                ).ToList();
        }, useTransaction: false);

        if (route is null) {
            return null;
        }

        var items = itemRows.Select(x => new MeasureRouteItemRecord(
            x.Id,
            x.TagAddr,
            x.DeviceId,
            x.DevicePath
        )).ToArray();

        return new MeasureRouteRecord(route.Id, route.Uid, route.RouteTypeId, items);
    }

    /// <summary>
    /// Stores one history point in diagnostic_history_point and also records it as a diagnostic
    /// run, both in one transaction.
    /// </summary>
    public void SaveDiagnosticHistoryPoint(DiagnosticHistoryPoint point) {
        // The JSON is serialized before Run, so a serialization error is raised before any
        // database work. A null Summary or CalculationTrace is stored as SQL NULL.
        var statesJson = JsonSerializer.Serialize(point.States, Json.Options);
        var summaryJson = point.Summary is null ? null : JsonSerializer.Serialize(point.Summary, Json.Options);
        var calculationTraceJson = point.CalculationTrace is null ? null : JsonSerializer.Serialize(point.CalculationTrace, Json.Options);

        Run(true, () => {
            // JSON values are sent as text and cast to jsonb by the database; a NULL stays NULL
            // through both casts. Status is stored as its int value.
            MainConnection.Execute("""
                INSERT INTO diagnostic_history_point (
                    uid,
                    diagnostic_route_id,
                    measurement_id,
                    ts,
                    started_at,
                    completed_at,
                    status,
                    deterioration,
                    alarm,
                    source_points_json,
                    states_json,
                    summary_json,
                    calculation_trace_json,
                    error_message
                )
                VALUES (
                    $1,
                    $2,
                    $3,
                    $4,
                    $5,
                    $6,
                    $7,
                    $8,
                    $9,
                    $10::text::jsonb,
                    $11::text::jsonb,
                    $12::text::jsonb,
                    $13::text::jsonb,
                    $14
                )
                """,
                new DataParameter { Value = point.Uid },
                new DataParameter { Value = point.DiagnosticRouteId },
                new DataParameter { Value = point.MeasurementId },
                new DataParameter { Value = point.Ts },
                new DataParameter { Value = point.StartedAt },
                new DataParameter { Value = point.CompletedAt },
                new DataParameter { Value = (int)point.Status },
                new DataParameter { Value = point.Deterioration },
                new DataParameter { Value = point.Alarm },
                new DataParameter { Value = JsonSerializer.Serialize(point.SourcePoints, Json.Options) },
                new DataParameter { Value = statesJson },
                new DataParameter { Value = summaryJson },
                new DataParameter { Value = calculationTraceJson },
                new DataParameter { Value = point.ErrorMessage }
            );
            // The point is also stored as a run (diagnosis_run and its diagnosis_state rows), which GetDiagnosticHistory
            // and the run queries read; diagnosis_history holds older points only.
            EnsureDiagnosisHistorySchema();
            InsertDiagnosticRun(point);
        }, useTransaction: true);
    }

    /// <summary>
    /// Loads the runs of one route for uid between from and till, after making sure the history
    /// schema exists.
    /// </summary>
    public IReadOnlyList<DiagnosticRunRecord> GetDiagnosticRuns(int uid, int diagnosticRouteId, DateTimeOffset from, DateTimeOffset till) {
        IReadOnlyList<DiagnosticRunRecord> runs = [];

        Run(true, () => {
            EnsureDiagnosisHistorySchema();
            runs = LoadDiagnosticRuns(uid, diagnosticRouteId, from, till);
        }, useTransaction: false);

        return runs;
    }

    /// <summary>
    /// The query is normalized before loading, and the normalized form is returned with the runs so
    /// that callers see the filters that were actually applied.
    /// </summary>
    public DiagnosticRunQueryResult QueryDiagnosticRuns(DiagnosticRunQuery query) {
        var normalized = query.Normalize();
        IReadOnlyList<DiagnosticRunRecord> runs = [];

        Run(true, () => {
            EnsureDiagnosisHistorySchema();
            runs = LoadDiagnosticRuns(normalized);
        }, useTransaction: false);

        return new DiagnosticRunQueryResult(normalized, runs);
    }

    /// <summary>
    /// Cleans up stored runs as described by the normalized query; a dry run executes without a
    /// transaction.
    /// </summary>
    public DiagnosticRunCleanupResult CleanupDiagnosticRuns(DiagnosticRunCleanupQuery query) {
        var normalized = query.Normalize();
        // Placeholder with all counts at zero; the result from CleanupDiagnosticRunsCore replaces
        // it.
        var result = new DiagnosticRunCleanupResult(normalized, 0, 0, 0, 0, 0, 0, 0, 0);

        Run(true, () => {
            EnsureDiagnosisHistorySchema();
            result = CleanupDiagnosticRunsCore(normalized);
        }, useTransaction: !normalized.DryRun);

        return result;
    }
}

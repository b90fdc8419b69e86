/*
 * Wires the connection interceptors that run each time a database connection opens, and implements
 * the command request/response exchange with the "cmdRequest" and "cmdResponse" tables. On open,
 * the interceptors toggle the canRun flag, create a session temp table, apply migrations and
 * reference-data syncs, record this node's activity, or reinstall listeners and raise NeedSync.
 * The command methods stamp records with AppConfig.NodeGuid and GalvotraTime.UtcNow. They hand
 * their SQL to Run as closures that write into captured locals. Responses are either claimed once
 * through TryCreateCmdResponse or upserted through PostCmdResponse, and Dispose stops the worker
 * threads before raising Disposed.
 */
using System.Text;
using System.Text.Json;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Interceptors;
using LinqToDB.Mapping;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations.Schema;
using Npgsql;
using System.Collections;
using System.Reactive.Subjects;
using System.Collections.Concurrent;
using Galvotra.Aspects;
using System.Data;
using System.Runtime.InteropServices;
using Galvotra.Diagnostics;
using Galvotra.Tags;

namespace Galvotra.Db;

public partial class Database : IDisposable, IHubDataSource, IDiagnosticHistoryDataSource, IDiagnosticRunDataSource, IDiagnosticRunQueryDataSource, IDiagnosticRunCleanupDataSource, IDiagnosisParameterDataSource,
    IDiagnosisParameterImportDataSource
{
    /// <summary>
    /// Static and shared by every Database instance and by the nested interceptor classes, which
    /// log through it without holding a reference.
    /// </summary>
    private static readonly ILogger logger = AppConfig.GetLogger<Database>();
    private static readonly GalvotraDbNamingConvention namingConvention = new();

    /// <summary>
    /// Sync callbacks block on the async ones, and the async defaults finish at once. A subclass
    /// therefore normally overrides only the async method and gets both paths;
    /// ExistingListenersInstaller reverses this direction.
    /// </summary>
    private abstract class InterceptorBase : IConnectionInterceptor
    {
        /// <summary>
        /// GetResult rethrows the async override's exception directly, not wrapped in
        /// AggregateException, so a failing step fails a synchronous open the same way as an async
        /// one.
        /// </summary>
        public virtual void ConnectionOpening(ConnectionEventData eventData, System.Data.Common.DbConnection connection)
           => ConnectionOpeningAsync(eventData, connection).GetAwaiter().GetResult();

        public virtual Task ConnectionOpeningAsync(ConnectionEventData eventData, System.Data.Common.DbConnection connection, CancellationToken cancellationToken = default)
            => Task.CompletedTask;

        public virtual void ConnectionOpened(ConnectionEventData eventData, System.Data.Common.DbConnection connection)
            => ConnectionOpenedAsync(eventData, connection).GetAwaiter().GetResult();

        public virtual Task ConnectionOpenedAsync(ConnectionEventData eventData, System.Data.Common.DbConnection connection, CancellationToken cancellationToken = default)
            => Task.CompletedTask;
    }

    private sealed partial record DiagnosisParameterSourceMetadata(
        string Source,
        DateTimeOffset ImportedAt,
        IReadOnlyDictionary<string, double>? LegacyVariables = null,
        string? DefectGroup = null);

    public sealed class ArchiveRow
    {
        public long Id { get; set; }
        public int Uid { get; set; }
        public int UnitChannelNo { get; set; }
        public DateTime TsLocal { get; set; }
        public int Quality { get; set; }
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// Clears canRun as soon as an open starts and sets it only after the open succeeds. If the
    /// open fails, canRun stays cleared.
    /// </summary>
    private class CanRunInterceptor : InterceptorBase
    {
        private readonly Database database;

        public CanRunInterceptor(Database db) => database = db;

        public override Task ConnectionOpeningAsync(ConnectionEventData eventData, System.Data.Common.DbConnection connection, CancellationToken cancellationToken = default)
        {
            logger.LogInformation("Main connection opening");
            // The reset comes before the physical open so there is no moment where canRun is set
            // while the connection is still being established.
            database.canRun.Reset();
            return base.ConnectionOpeningAsync(eventData, connection, cancellationToken);
        }

        public override Task ConnectionOpenedAsync(ConnectionEventData eventData, System.Data.Common.DbConnection connection, CancellationToken cancellationToken = default)
        {
            logger.LogInformation("Main connection opened");
            database.canRun.Set();

            return base.ConnectionOpenedAsync(eventData, connection, cancellationToken);
        }
    }

    private class TempTablesInstaller : InterceptorBase
    {
        /// <summary>
        /// PostgreSQL temp tables live only for one session, so the table has to be created again
        /// on every newly opened physical connection. The plain CREATE has no IF NOT EXISTS and
        /// would fail if it ran twice on the same session.
        /// </summary>
        public override async Task ConnectionOpenedAsync(ConnectionEventData eventData, System.Data.Common.DbConnection connection, CancellationToken cancellationToken = default)
        {
            // The hard cast means these interceptors work only with Npgsql connections; any other
            // DbConnection throws InvalidCastException here.
            var cmd = ((NpgsqlConnection)connection).CreateCommand();
            cmd.CommandText = """
                CREATE TEMP TABLE "tag_data_tmp"
                (id INTEGER NOT NULL, value TEXT);
                """;

            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    private class MigrationsInstaller : InterceptorBase
    {
        /// <summary>
        /// Runs migrations first and then the three syncs in this fixed order on the connection
        /// being opened. An exception from any step propagates out of the open.
        /// </summary>
        public override async Task ConnectionOpenedAsync(ConnectionEventData eventData, System.Data.Common.DbConnection connection, CancellationToken cancellationToken = default)
        {
            var dbConn = (NpgsqlConnection)connection;

            await ApplyMigrations(dbConn, cancellationToken);
            await SyncTagValueTypes(dbConn, cancellationToken);
            await SyncTagCategories(dbConn, cancellationToken);
            await SyncDeviceModels(dbConn, cancellationToken);
        }
    }

    private class NodeRegistration : InterceptorBase
    {
        /// <summary>
        /// Upserts this node's row. The first open inserts the guid with the current timestamp, and
        /// every later open only refreshes "lastActivityAt".
        /// </summary>
        public override async Task ConnectionOpenedAsync(ConnectionEventData eventData, System.Data.Common.DbConnection connection, CancellationToken cancellationToken = default)
        {
            var conn = (NpgsqlConnection)connection;

            var sql = """
            INSERT INTO "networkNode" (guid, "lastActivityAt") VALUES ($1, CURRENT_TIMESTAMP)
            ON CONFLICT(guid) DO UPDATE SET "lastActivityAt" = EXCLUDED."lastActivityAt"
            """;
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // The parameter is unnamed so Npgsql binds it positionally to $1.
            cmd.Parameters.Add(new NpgsqlParameter { Value = AppConfig.NodeGuid });
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    private class ExistingListenersInstaller : InterceptorBase
    {
        private readonly Database database;

        public ExistingListenersInstaller(Database db) => database = db;

        public override Task ConnectionOpeningAsync(ConnectionEventData eventData, System.Data.Common.DbConnection connection, CancellationToken cancellationToken = default)
        {
            logger.LogInformation("LISTEN connection opening");
            return base.ConnectionOpeningAsync(eventData, connection, cancellationToken);
        }

        /// <summary>
        /// Listeners are reinstalled on the new LISTEN connection before NeedSync fires, so
        /// handlers reacting to NeedSync run with notifications already subscribed again.
        /// </summary>
        public override void ConnectionOpened(ConnectionEventData eventData, System.Data.Common.DbConnection connection)
        {
            logger.LogInformation("LISTEN connection opened");
            database.SetupExistingListeners((NpgsqlConnection)connection);
            database.NeedSync?.Invoke(database, EventArgs.Empty);
        }

        public override async Task ConnectionOpenedAsync(
            ConnectionEventData eventData,
            System.Data.Common.DbConnection connection,
            CancellationToken cancellationToken = default)
        {
            // The blocking synchronous work runs on a pool thread. The token only stops the task
            // from starting; once ConnectionOpened is running it is not interrupted.
            await Task.Run(()=>ConnectionOpened(eventData, connection), cancellationToken);
        }
    }

    /// <summary>
    /// A unit of work for Run: the action, whether it needs a transaction, and an optional event to
    /// signal. Exception is settable so a failure can be recorded on the task itself.
    /// </summary>
    private record DbTask(Action Action, bool UseTransaction = false, ManualResetEventSlim? Finished = null)
    {
        public Exception? Exception { get; set; }
    }

    /// <summary>
    /// Returns the normalized "defectGroup" string from a JSON object, or null for blank input,
    /// malformed JSON, a non-object root, a missing key or a non-string value. For example,
    /// {"DefectGroup":"x"} matches because the lookup ignores case, while {"defectGroup":5} gives
    /// null.
    /// </summary>
    private static string? TryReadDiagnosisParameterDefectGroup(string? sourceJson)
    {
        if (string.IsNullOrWhiteSpace(sourceJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(sourceJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!TryGetPropertyIgnoreCase(document.RootElement, "defectGroup", out var defectGroupElement)
                || defectGroupElement.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return DiagnosticLegacyDefectGroupClassifier.NormalizeGroup(defectGroupElement.GetString());
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Linear scan over the properties, because JsonElement.TryGetProperty compares names
    /// case-sensitively. If several names differ only in case, the first one in document order
    /// wins. The element must be an object, or EnumerateObject throws; the caller checks ValueKind
    /// first.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    public void SendToThinnedArchive(IEnumerable<ThinnedArchiveRecord> rows)
    {
        // The sequence is materialized once, so a lazy source is not re-enumerated. Null or empty
        // input returns without calling Run.
        var list = rows?.ToList();

        if (list == null || list.Count == 0)
        {
            return;
        }

        // Rows are inserted one at a time with no transaction, so rows before a failing one stay
        // committed.
        Run(useTransaction: false, action: () =>
        {
            int i = 0;
            foreach (var t in list)
            {
                try
                {
                    MainConnection.Insert(t);

                    i++;
                }
                catch (Exception ex)
                {
                    // i counts the rows inserted so far. If the third row fails, the log shows
                    // i=2, and the exception is rethrown to the caller.
                    logger.LogError(ex, "Insert failed at i={I}, Uid={Uid}, Ch={Ch}, Start={Start}, Min={Min}, Max={Max}",
                        i, t.Uid, t.UnitChannelNo, t.Start, t.Min, t.Max);
                    throw;
                }
            }
        });
    }

    [Log(false)]
    public List<ArchiveRecord> LoadFromArchive(DateTimeOffset start, TimeSpan duration,
        UnitChannelKey channelKey,
        params IEnumerable<TagStatus> statuses)
    {
        using var _ = logger.LogTraceScope($"{nameof(Database)}.{nameof(LoadFromArchive)}: ");

        return [];
    }

    /// <summary>
    /// Writes a final response: finished equals started, and progress is 100. Because
    /// PostCmdResponse upserts, this overwrites the progress and response of a response that
    /// already exists for the request.
    /// </summary>
    public void SendErrorResponse(long requestId, string errText)
    {
        var tNow = GalvotraTime.UtcNow;
        // The text is prefixed with the request id and wrapped in ResponseBase before it is
        // serialized with the shared Json.Options.
        var dbResp = new CmdResponseRecord(requestId, AppConfig.NodeGuid, tNow, tNow, 100, null,
            JsonSerializer.Serialize(new ResponseBase($"Запрос {requestId}: {errText}"), Json.Options));

        PostCmdResponse(dbResp);
    }

    /// <summary>
    /// Same final error response, but the list of errors goes to ResponseBase unchanged and without
    /// the request-id prefix.
    /// </summary>
    public void SendErrorResponse(long requestId, IReadOnlyList<string> errors)
    {
        var tNow = GalvotraTime.UtcNow;
        var dbResp = new CmdResponseRecord(requestId, AppConfig.NodeGuid, tNow, tNow, 100, null,
            JsonSerializer.Serialize(new ResponseBase(errors), Json.Options));

        PostCmdResponse(dbResp);
    }

    /// <summary>
    /// Tries to claim the request for this node with a fresh response that has progress 0 and no
    /// finish time. It returns true only if this call inserted the row. Otherwise cmdResponse is
    /// replaced by the stored row, which may name another responder.
    /// </summary>
    public bool CreateResponse(CmdRequestRecord cmdRequest, out CmdResponseRecord cmdResponse)
    {
        var tNow = GalvotraTime.UtcNow;
        cmdResponse = new CmdResponseRecord(cmdRequest.Id, AppConfig.NodeGuid, tNow, null, 0, null, null);
        return TryCreateCmdResponse(ref cmdResponse);
    }

    public void SendResponseProgress<T>(long cmdRequestId, short progress, T response = null, string progressText = null)
        where T : ResponseBase
    {
        // 100 is reserved for the final response from SendResponse or SendErrorResponse. Passing
        // progress 100 here throws, and so does -1.
        if (progress is < 0 or >= 100)
        {
            throw new ArgumentOutOfRangeException(nameof(progress),
                "Intermediate progress may be in [0; 99] range only.");
        }

        var timeNow = GalvotraTime.UtcNow;
        // A null response is stored as NULL, and that replaces any response text posted earlier,
        // because the upsert overwrites "response".
        string? resp = response == null ? null : JsonSerializer.Serialize(response, Json.Options);
        var cmdResp = new CmdResponseRecord(
            cmdRequestId, AppConfig.NodeGuid, timeNow, null,
            progress, progressText,
            resp);
        PostCmdResponse(cmdResp);
    }

    /// <summary>
    /// Final success response with finished set to now and progress 100.
    /// </summary>
    public void SendResponse<T>(long cmdRequestId, T response)
        where T : ResponseBase
    {
        var timeNow = GalvotraTime.UtcNow;
        var resp = JsonSerializer.Serialize(response, Json.Options);
        var cmdResp = new CmdResponseRecord(
            cmdRequestId, AppConfig.NodeGuid, timeNow, timeNow,
            100, null,
            resp);
        PostCmdResponse(cmdResp);
    }

    [Log(false)]
    public List<CmdRequestRecord> GetPendingCmdRequests()
    {
        using var _ = logger.LogTraceScope($"{nameof(Database)}.{nameof(GetPendingCmdRequests)}: ");

        List<CmdRequestRecord> requests = [];
        // This selects Hub requests that have no finished response. A request unaddressed or
        // addressed to this node qualifies while nobody has claimed it, and a claimed one qualifies
        // only when this node is the responder, so it can be resumed. Expired requests are returned too.
        Run(useTransaction: true, action: () =>
        {
            requests = MainConnection.Query<CmdRequestRecord>(
                """
                 SELECT req.* FROM "cmdRequest" req LEFT JOIN "cmdResponse" res ON req.id = res."requestId"
                 WHERE req."receiverApp" = 'Hub'
                     AND res.finished IS NULL
                     AND (((req."receiverNode" IS NULL OR req."receiverNode" = @nodeGuid) AND res."requestId" IS NULL) OR res."responderNode" = @nodeGuid)
                 """, new { nodeGuid = AppConfig.NodeGuid }).ToList();
        });
        return requests;
    }

    [LogDebug]
    public string? GetCmdRequestText(long cmdRequestId)
    {
        using var _ = logger.LogDebugScope($"{nameof(Database)}.{nameof(GetCmdRequestText)}(cmdRequestId={{{cmdRequestId}}})");

        string? request = null;
        // Run takes an Action, so the scalar result travels back through the captured local.
        Run(useTransaction: true, action: () =>
        {
            request = MainConnection.Execute<string>(
                """
                SELECT request FROM "cmdRequest" WHERE id = @cmdRequestId
                """, new { cmdRequestId });
        });
        // The triple braces print literal braces around the value. For example, id 5 that returns
        // "abc" logs "cmdRequestId={5}) returned {abc}".
        logger.LogDebug($"{nameof(Database)}.{nameof(GetCmdRequestText)}(cmdRequestId={{{cmdRequestId}}}) returned {{{request}}}.");
        return request;
    }

    [LogDebug]
    public string? GetCmdResponseText(long cmdRequestId)
    {
        using var _ = logger.LogDebugScope($"{nameof(Database)}.{nameof(GetCmdResponseText)}(cmdRequestId={{{cmdRequestId}}})");
        string? response = null;
        Run(useTransaction: true, action: () =>
        {
            response = MainConnection.Execute<string>(
                """
                SELECT response FROM "cmdResponse" WHERE "requestId" = @cmdRequestId
                """, new { cmdRequestId });
        });
        logger.LogDebug($"{nameof(Database)}.{nameof(GetCmdResponseText)}(cmdRequestId={{{cmdRequestId}}}) returned {{{response}}}.");
        return response;
    }

    /// <summary>
    /// The array order must match the $1..$7 placeholders in both TryCreateCmdResponse and
    /// PostCmdResponse; reordering it misbinds both statements. Null values become DBNull, and the
    /// response is sent typed as JSON.
    /// </summary>
    private static DataParameter[] ConstructCmdResponseParameters(CmdResponseRecord cmdResponse)
    {
        return
        [
            new DataParameter { Value = cmdResponse.RequestId },
            new DataParameter { Value = cmdResponse.ResponderNode },
            new DataParameter { Value = cmdResponse.Started },
            new DataParameter
                { Value = cmdResponse.Finished.HasValue ? (object?)cmdResponse.Finished : DBNull.Value },
            new DataParameter { Value = cmdResponse.Progress },
            new DataParameter { Value = (object?)cmdResponse.ProgressText ?? DBNull.Value },
            new DataParameter { Value = (object?)cmdResponse.Response ?? DBNull.Value, DataType = DataType.Json }
        ];
    }

    [LogDebug]
    public bool TryCreateCmdResponse(ref CmdResponseRecord cmdResponse)
    {
        using var _ = logger.LogDebugScope($"{nameof(Database)}.{nameof(TryCreateCmdResponse)}(cmdResponse={{{cmdResponse}}})");

        // With ON CONFLICT DO NOTHING the CTE returns no row when a response already exists. The
        // second branch then reads the stored row, and NOT EXISTS keeps it from adding a row when
        // the insert succeeded. Usually exactly one row comes back, and "inserted" says which
        // case it was; when a concurrent claim commits first, the row is outside the statement's
        // snapshot, so the statement runs once more and then reads the committed row.
        var sql = """
            WITH ins AS (
                INSERT INTO "cmdResponse"
                ("requestId", "responderNode", "started", "finished", "progress", "progressText", "response")
                VALUES
                ($1, $2, $3, $4, $5, $6, $7)
                ON CONFLICT ("requestId") DO NOTHING
                RETURNING "requestId", "responderNode", "started", "finished", "progress", "progressText", "response", TRUE as inserted
            )
            SELECT * FROM ins
            UNION ALL
            SELECT t."requestId", t."responderNode", t."started", t."finished", t."progress", t."progressText", t."response", FALSE as inserted
            FROM "cmdResponse" AS t
            WHERE t."requestId" = $1 AND NOT EXISTS (SELECT 1 FROM ins)
            """;
        var queryParams = ConstructCmdResponseParameters(cmdResponse);
        InsertedCmdResponseRecord? dbRec = null;
        Run(useTransaction: true, action: () =>
        {
            // The first query can come back empty in the concurrent-claim case. The repeat then
            // uses First, which throws if the row is still missing instead of returning null.
            dbRec = MainConnection.Query<InsertedCmdResponseRecord>(sql, queryParams).FirstOrDefault()
                ?? MainConnection.Query<InsertedCmdResponseRecord>(sql, queryParams).First();
        });
        // The caller's record is overwritten with the database row, so it reflects the stored
        // responder, start time and progress rather than the values passed in.
        cmdResponse = dbRec!;
        var res = dbRec!.Inserted;
        logger.LogDebug($"{nameof(Database)}.{nameof(TryCreateCmdResponse)}(cmdResponse={{{cmdResponse}}}) returned {{{res}}}.");
        return res;
    }

    [LogDebug]
    public void PostCmdResponse(CmdResponseRecord cmdResponse)
    {
        using var _ = logger.LogDebugScope($"{nameof(Database)}.{nameof(PostCmdResponse)}(cmdResponse={{{cmdResponse}}})");

        // On conflict only finished, progress, progressText and response change. "responderNode"
        // and "started" keep the values from the first insert, so a later post from another node
        // does not take over the response.
        var sql = """
                  INSERT INTO "cmdResponse"
                  ("requestId", "responderNode", "started", "finished", "progress", "progressText", "response")
                  VALUES
                  ($1, $2, $3, $4, $5, $6, $7)
                  ON CONFLICT ("requestId") DO UPDATE SET
                      "finished"     = EXCLUDED."finished",
                      "progress"     = EXCLUDED."progress",
                      "progressText" = EXCLUDED."progressText",
                      "response"     = EXCLUDED."response"
                  """;
        var queryParams = ConstructCmdResponseParameters(cmdResponse);
        // A single statement, so no explicit transaction is requested.
        Run(useTransaction: false, action: () =>
        {
            MainConnection.Execute(sql, queryParams);
        });
        logger.LogDebug($"{nameof(Database)}.{nameof(PostCmdResponse)}(cmdResponse={{{cmdResponse}}}) finished.");
    }
    /// <summary>
    /// Cancels the shutdown token and then joins the main and listen threads, so the call blocks
    /// until both exit. Disposed is raised even when disposing is false. A second call does
    /// nothing, because disposedValue is already set.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                threadShutdownSource.Cancel();
                mainThread.Join();
                listenThread.Join();
                _dbListeners.Clear();
            }

            disposedValue = true;
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        // Не изменяйте этот код. Разместите код очистки в методе "Dispose(bool disposing)".
        Dispose(disposing: true);
        // The work is already done, so finalization is skipped for this object.
        GC.SuppressFinalize(this);
    }
}

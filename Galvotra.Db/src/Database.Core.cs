/*
 * Serializes all database work onto one dedicated thread that owns the main connection. Callers
 * wrap their work in Run, which queues a DbTask and, by default, blocks until that thread signals
 * the task finished, rethrowing its exception. The main loop opens a connection and drains the
 * queue. On a connection-level failure it resets canRun, logs, waits ReconnectDelay and opens a
 * new connection. A second thread keeps its own connection, issues LISTEN for every channel
 * registered through Listen and pushes each notification payload into that channel's subject. Init
 * must be called after construction; until then nothing consumes the queue.
 */
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.PostgreSQL;
using Microsoft.Extensions.Logging;
using Npgsql;
using Galvotra.Tags;

namespace Galvotra.Db;

/// <summary>
/// The PostgreSQL data source. All work runs on one thread over the main connection; a second connection
/// LISTENs and raises NeedSync whenever it (re)connects.
/// </summary>
public partial class Database
{
    private const string TmpTagsTableName = "tag_data_tmp";
    private const string DiesDiagnosticsSchemaMigrationName = "00000002_dies_diagnostics";
    /// <summary>
    /// Both thread loops wait this long between a failed connection and the next attempt; the wait
    /// ends early on shutdown.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Bounds each LISTEN wait, so a channel added through Listen while connected is picked up
    /// within about this interval.
    /// </summary>
    private static readonly TimeSpan ListenPollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Only the main connection gets the interceptors listed in the constructor; the LISTEN
    /// connection gets just the listener installer.
    /// </summary>
    private readonly DataOptions mainOptions;
    private readonly DataOptions listenOptions;
    private readonly Thread mainThread;
    private readonly Thread listenThread;
    /// <summary>
    /// Cancelling this token stops both thread loops and releases callers blocked in Run, which
    /// then get an OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource threadShutdownSource = new();
    /// <summary>
    /// Starts unset. Waiting callers of Run block on it before queuing, and a main-connection
    /// failure resets it so later waiting callers block until it is set again.
    /// </summary>
    private readonly ManualResetEventSlim canRun = new(false);
    /// <summary>
    /// Unbounded queue consumed only by MainThreadProc; tasks added while the connection is down
    /// stay queued for the next connection.
    /// </summary>
    private readonly BlockingCollection<DbTask> dbTasks = [];
    /// <summary>
    /// Channel name to subject. The LISTEN loop compares its key count against the count it last
    /// saw to decide when to re-issue LISTEN.
    /// </summary>
    private readonly ConcurrentDictionary<string, Subject<string>> _dbListeners = new();
    private bool disposedValue;
    private bool diagnosisParameterSchemaEnsured;
    private bool diagnosisHistorySchemaEnsured;

    /// <summary>
    /// Replaced on every reconnect, so it is only meaningful on the main thread while a task runs.
    /// </summary>
    private DataConnection MainConnection { get; set; } = null!;

    public event EventHandler? NeedSync;
    public event EventHandler? Disposed;

    /// <summary>Connects nothing yet: <see cref="Init"/> starts the threads.</summary>
    public Database(string address, ushort port, string dbname, string login, string password)
    {
        // The builder quotes and escapes the values, so a password containing ';' or '=' does not
        // break the connection string.
        var connString = new NpgsqlConnectionStringBuilder
        {
            Host = address, Port = port, Database = dbname, Username = login, Password = password,
        }.ConnectionString;
        mainOptions = new DataOptions()
            .UsePostgreSQL(connString, PostgreSQLVersion.v15)
            .UseMappingSchema(namingConvention)
            .UseInterceptors(new MigrationsInstaller(), new TempTablesInstaller(), new NodeRegistration(), new CanRunInterceptor(this));
        listenOptions = new DataOptions()
            .UsePostgreSQL(connString, PostgreSQLVersion.v15)
            .UseInterceptor(new ExistingListenersInstaller(this));
        // Background threads, so they do not keep the process alive on exit.
        mainThread = new Thread(MainThreadProc) { Name = "Database", IsBackground = true };
        listenThread = new Thread(ListenThreadProc) { Name = "Database LISTEN", IsBackground = true };
    }

    public void Init()
    {
        mainThread.Start();
        listenThread.Start();
    }

    /// <summary>
    /// Shorthand that always waits for the action to finish.
    /// </summary>
    private void Run(Action action, bool useTransaction = false) => Run(true, action, useTransaction);

    /// <summary>
    /// Runs the action on the main thread, waiting for it (and rethrowing its exception) when <paramref name="wait"/> is set.
    /// Called from the main thread itself, the action runs inline inside the task already running.
    /// </summary>
    private void Run(bool wait, Action action, bool useTransaction = false, bool readOnly = false)
    {
        // A task calling Run on its own thread would wait on a queue that only this thread drains
        // and never finish, so the action runs inline. It runs inside the current task's
        // transaction, if any, and readOnly and useTransaction are ignored.
        if (Thread.CurrentThread == mainThread)
        {
            action();
            return;
        }
        // SET TRANSACTION READ ONLY only takes effect as the first statement of a transaction, so
        // the wrapper forces one.
        if (readOnly)
        {
            var inner = action;
            action = () => { MainConnection.Execute("SET TRANSACTION READ ONLY"); inner(); };
            useTransaction = true;
        }
        // Fire-and-forget: no wait on canRun, and a failure is only logged by ExecuteTask.
        if (!wait)
        {
            dbTasks.Add(new DbTask(action, useTransaction));
            return;
        }
        var ct = threadShutdownSource.Token;
        // Waits before queuing, so a waiting caller does not add a task while canRun is reset
        // after a failure.
        canRun.Wait(ct);
        using var finished = new ManualResetEventSlim();
        var task = new DbTask(action, useTransaction, finished);
        dbTasks.Add(task);
        // Returns only after ExecuteTask sets the event in its finally block, or throws when
        // shutdown cancels the token.
        finished.Wait(ct);
        if (task.Exception is not null)
            ExceptionDispatchInfo.Throw(task.Exception);
    }

    private void MainThreadProc()
    {
        var ct = threadShutdownSource.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The using disposes the connection when the rethrow below leaves the loop, before
                // the catch waits and opens a new one.
                using (MainConnection = new DataConnection(mainOptions))
                {
                    MainConnection.OpenDbConnection();
                    // Blocks until a task arrives and ends with OperationCanceledException on
                    // shutdown, which the first catch swallows.
                    foreach (var task in dbTasks.GetConsumingEnumerable(ct))
                    {
                        // Exceptions from the action are stored on the task rather than thrown, so
                        // one failed query does not end the loop.
                        ExecuteTask(task);
                        // A client-side Npgsql error (not an SQL error) means the connection is gone: open a new one.
                        if (task.Exception is NpgsqlException and not PostgresException)
                            throw task.Exception;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Callers of Run that wait now block before queuing until canRun is set again.
                canRun.Reset();
                logger.LogError(ex, "Main DB connection failed, reconnecting in {delay}", ReconnectDelay);
                ct.WaitHandle.WaitOne(ReconnectDelay);
            }
        }
    }

    /// <summary>
    /// Runs one task and records its outcome on it. With UseTransaction, an exception skips Commit
    /// and disposing the transaction rolls it back.
    /// </summary>
    private void ExecuteTask(DbTask task)
    {
        try
        {
            if (task.UseTransaction)
            {
                using var transaction = MainConnection.BeginTransaction();
                task.Action();
                transaction.Commit();
            }
            else
            {
                task.Action();
            }
        }
        catch (Exception ex)
        {
            task.Exception = ex;
            // Only fire-and-forget tasks are logged here; a waiting caller gets the exception
            // rethrown instead.
            if (task.Finished is null)
                logger.LogError(ex, "DB task failed");
        }
        finally
        {
            // Set in finally so a waiting caller is released on success and on failure alike.
            task.Finished?.Set();
        }
    }

    /// <summary>
    /// Keeps a LISTEN connection open and reconnects after ReconnectDelay when it fails.
    /// </summary>
    private void ListenThreadProc()
    {
        var ct = threadShutdownSource.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var listenConnection = new DataConnection(listenOptions);
                // Cast because Notification and WaitAsync are Npgsql-specific.
                var conn = (NpgsqlConnection)listenConnection.OpenDbConnection();
                // Runs on this thread while WaitAsync is pending; a notification on a channel with
                // no subject is dropped.
                conn.Notification += (_, e) =>
                {
                    if (_dbListeners.TryGetValue(e.Channel, out var subject))
                        subject.OnNext(e.Payload);
                };
                // Starting at 0 means channels registered before connecting are LISTENed on the
                // first pass. For example, 3 channels give a count of 3, which differs from 0, so
                // all three are listened at once.
                var listened = 0;
                while (true)
                {
                    // Channels subscribed after the connection opened are LISTENed within a poll interval.
                    var count = _dbListeners.Count;
                    if (count != listened)
                        SetupExistingListeners(conn);
                    listened = count;
                    // Returns after a notification is processed or the interval elapses; shutdown
                    // cancels it.
                    conn.WaitAsync(ListenPollInterval, ct).GetAwaiter().GetResult();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "LISTEN connection failed, reconnecting in {delay}", ReconnectDelay);
                ct.WaitHandle.WaitOne(ReconnectDelay);
            }
        }
    }

    /// <summary>The payloads of the NOTIFYs on the channel, raised on the LISTEN thread.</summary>
    public IObservable<string> Listen(string channel) => _dbListeners.GetOrAdd(channel, _ => new Subject<string>());

    /// <summary>
    /// The channel name is written as a double-quoted identifier, so its case is kept.
    /// </summary>
    private void SetupExistingListeners(NpgsqlConnection conn)
    {
        foreach (var channel in _dbListeners.Keys)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"LISTEN \"{channel}\"";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Loads the migration files from the configured directory and applies those not yet recorded.
    /// </summary>
    private static async Task ApplyMigrations(NpgsqlConnection conn, CancellationToken cancellationToken)
    {
        var migrations = new MigrationsManager();
        migrations.Load(AppConfig.GetMigrationsDirectory());
        await migrations.ApplyMissingAsync(conn, cancellationToken);
    }

    private static Task SyncTagValueTypes(NpgsqlConnection conn, CancellationToken cancellationToken)
        => SyncCatalogue(conn, "tagValueType", "code", "name", TagValueType.All.Select(x => (x.Id, x.Code, x.Name)), cancellationToken);

    private static Task SyncTagCategories(NpgsqlConnection conn, CancellationToken cancellationToken)
        => SyncCatalogue(conn, "tagCategory", "code", "name", TagCategory.All.Select(x => (x.Id, x.Code, x.Name)), cancellationToken);

    /// <summary>
    /// The device model's Code is written to the quoted, mixed-case pluginName column.
    /// </summary>
    private static Task SyncDeviceModels(NpgsqlConnection conn, CancellationToken cancellationToken)
        => SyncCatalogue(conn, "deviceModel", "name", "\"pluginName\"",
            DeviceModel.All.Select(x => (x.Id, x.Name, x.Code)), cancellationToken);

    /// <summary>Upserts the rows of a closed catalogue (id plus two text columns) into its table.</summary>
    private static async Task SyncCatalogue(NpgsqlConnection conn, string table, string col1, string col2,
        IEnumerable<(int Id, string Value1, string Value2)> rows, CancellationToken cancellationToken)
    {
        // All upserts go in one batch, so the catalogue is sent in a single round trip.
        await using var batch = conn.CreateBatch();
        foreach (var (id, value1, value2) in rows)
        {
            // The table name is quoted here but the column names are inserted as given, so
            // mixed-case columns must arrive already quoted. $1 to $3 are positional parameters in
            // the order id, value1, value2.
            batch.BatchCommands.Add(new NpgsqlBatchCommand(
                $"INSERT INTO \"{table}\" (id, {col1}, {col2}) VALUES ($1, $2, $3) " +
                $"ON CONFLICT (id) DO UPDATE SET {col1} = EXCLUDED.{col1}, {col2} = EXCLUDED.{col2}")
            {
                Parameters = { new() { Value = id }, new() { Value = value1 }, new() { Value = value2 } },
            });
        }
        await batch.ExecuteNonQueryAsync(cancellationToken);
    }
}

/*
 * Runs the hub from start to stop. Run registers SIGINT and SIGTERM, starts the flush and calc
 * loops, hooks NeedSync and the NATS or database listeners, then calls Init and blocks until
 * stopRequested is set. Each NeedSync calls Sync, which under syncLock reloads this node's
 * devices, the stored tags and the units, then syncs units and after them devices. On stop, the
 * loops are cancelled and awaited, every driver is stopped, pending tag changes are flushed once
 * more and the data source is disposed.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Galvotra.Db;
using Galvotra.Nats;
using Galvotra.Tags;

namespace Galvotra;

/// <summary>
/// The data hub of this node: it keeps the devices, units and tags of the node in step with the data source and
/// runs until the stop signal (Ctrl+C, SIGTERM or the shared stopRequested event).
/// </summary>
public sealed partial class Hub(IHubDataSource dataSource, ManualResetEventSlim stopRequested)
{
    private static readonly ILogger logger = AppConfig.GetLogger<Hub>();
    private readonly Lock syncLock = new();

    public IReadOnlyDictionary<int, DeviceRecord> Devices { get; private set; } = new Dictionary<int, DeviceRecord>();
    public IReadOnlyDictionary<TagKey, Tag> StoredTags { get; private set; } = new Dictionary<TagKey, Tag>();

    public async Task Run()
    {
        using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnStopSignal);
        using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnStopSignal);
        logger.LogInformation("hub {node} starting", AppConfig.NodeGuid);
        using var stop = new CancellationTokenSource();
        var loops = new[] { FlushLoop(stop.Token), CalcLoop(stop.Token) };
        // Hooked before Init, so a NeedSync raised during Init already reaches Sync.
        dataSource.NeedSync += OnNeedSync;
        if (dataSource is GalvotraNats natsSource)
        {
            ListenOnNats(natsSource);
            natsSource.RegisterDiagnosticHandlers(natsSource);
        }
        using var dbCommands = dataSource is Database db ? ListenOnDatabase(db) : null;
        dataSource.Init();
        await Task.Run(stopRequested.Wait);
        logger.LogInformation("hub {node} stopping", AppConfig.NodeGuid);
        dataSource.NeedSync -= OnNeedSync;
        stop.Cancel();
        // ContinueWith swallows the cancellation exceptions the loops end with, so shutdown goes
        // on to stop the drivers.
        await Task.WhenAll(loops).ContinueWith(_ => { });
        foreach (var id in drivers.Keys)
            StopDriver(id);
        // Runs after the loops have ended and the drivers have stopped, so values changed at the
        // last moment are still written.
        FlushChangedTags();
        if (dataSource is IAsyncDisposable asyncDisposable)
            await asyncDisposable.DisposeAsync();
        else
            (dataSource as IDisposable)?.Dispose();
    }

    private void OnStopSignal(PosixSignalContext ctx)
    {
        // Cancelling the default handling keeps the runtime from ending the process at once, so
        // Run can finish its shutdown.
        ctx.Cancel = true;
        stopRequested.Set();
    }

    private void OnNeedSync(object? sender, EventArgs e)
    {
        try
        {
            Sync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "configuration sync failed");
        }
    }

    /// <summary>
    /// Loads the devices this node handles, the units and the stored tags.
    /// </summary>
    private void Sync()
    {
        lock (syncLock)
        {
            Devices = dataSource.GetActiveDevices()
                .Where(d => d.DeletedAt is null && d.HandledBy == AppConfig.NodeGuid)
                .ToDictionary(d => d.Id);
            // Set before units and devices are synced, because AddTag reads StoredTags when their
            // tags are first watched.
            StoredTags = dataSource.GetAllTags();
            var (unitRecords, channelRecords) = dataSource.GetActiveUnits();
            SyncUnits(unitRecords.Where(u => u.DeletedAt is null), channelRecords);
            SyncDevices();
            if (dataSource is Database db)
                PickUpRequests(db);
            logger.LogInformation("synced {devices} devices, {units} units, {tags} tags", Devices.Count, units.Count, StoredTags.Count);
        }
    }
}

/*
 * Drives a Modbus server plugin process from the hub. LoadProfileFromJson validates the channel
 * map and turns each parseable DeviceAddr into the unit channel it exports. The export loop starts
 * when the driver starts, or when a profile arrives while it runs. It registers interest in those
 * unit channels and, every 200 ms, queues a WriteTag request for each address whose main tag value
 * changed. It drops its interests when it ends, and CleanupConnection stops it.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Galvotra.Servers;
using Galvotra.Tags;

namespace Galvotra.Modbus;

/// <summary>
/// A ModbusSrv device: runs Galvotra.Modbus.Server on the device URI and keeps each register its
/// channel map names (DeviceAddr "uid=..;unitChannel=..;h=40001;type=float") at the value of that
/// unit channel's main tag, as OpcUaServerDriver does for OPC UA.
/// </summary>
public sealed class MbServerDriver : PluginDriver, IServerDriver
{
    private readonly IServerDataSource dataSource;
    /// <summary>
    /// Replaced as a whole and never changed in place; each export loop keeps the dictionary that
    /// was current when it started.
    /// </summary>
    private Dictionary<string, UnitChannelKey> exports = [];
    private CancellationTokenSource? exportLoop;

    public MbServerDriver(int deviceId, Uri uri, IServerDataSource dataSource)
        : base(deviceId, uri, "Galvotra.Modbus.Server.exe")
    {
        this.dataSource = dataSource;
        Started += (_, _) => StartExportLoop();
    }

    /// <summary>
    /// Instead of requesting a profile, the driver fails its configuration, since this server works
    /// only from a channel map.
    /// </summary>
    protected override void RequestProfile() => FailConfig("Modbus-сервер нуждается в карте каналов");

    protected override Task OnNotification(string kind, JsonElement notification, CancellationToken ct = default)
        => Task.CompletedTask;

    public override IDeviceProfile? LoadProfileFromJson(JsonElement json)
    {
        var profile = json.Deserialize<MbProfile>(Json.Options) ?? throw new JsonException();
        var errs = profile.Validate(new ValidationContext(this));
        if (errs.Any())
        {
            NotifyDeviceError(new DeviceError("Карта каналов содержит ошибки: " + string.Join("; ", errs) + ".", false));
            return null;
        }
        var map = new Dictionary<string, UnitChannelKey>();
        foreach (var rule in profile.ChannelMap ?? [])
        {
            // A rule with a bad DeviceAddr is only logged and left out, while the other rules
            // still export. For duplicate DeviceAddr strings the last rule's unit channel wins.
            if (ServerMapAddr.TryParse(rule.DeviceAddr, out var addr, out var error))
                map[rule.DeviceAddr] = new UnitChannelKey(addr.Uid, addr.UnitChannel);
            else
                logger.LogWarning("Bad DeviceAddr in channel map '{name}': {err}", rule.Name, error);
        }
        exports = map;
        Profile = profile;
        // A running export loop keeps the map it started with, so it starts over with the new one.
        if (State == DriverState.Running)
            StartExportLoop();
        return profile;
    }

    private void StartExportLoop()
    {
        // Cancelling the previous loop makes its finally block release its interests, while the
        // new loop registers its own.
        exportLoop?.Cancel();
        exportLoop = new CancellationTokenSource();
        var ct = exportLoop.Token;
        var loopExports = exports;
        _ = Task.Run(async () =>
        {
            // One cache per distinct unit channel, so addresses that share a channel share one
            // registration.
            var caches = loopExports.Values.Distinct().ToDictionary(k => k, k => dataSource.RecordUnitChannelInterest(this, k));
            var lastSent = new Dictionary<string, object?>();
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    foreach (var (deviceAddr, key) in loopExports)
                    {
                        // Only the channel's first main tag is exported, and only when its value changed.
                        if (caches[key]?.Items.OfType<MainTag>().FirstOrDefault() is not { Value: { } value }
                            || lastSent.TryGetValue(deviceAddr, out var sent) && Equals(sent, value))
                            continue;
                        // Recorded before queueing, so each change is sent once even if the
                        // request later fails.
                        lastSent[deviceAddr] = value;
                        // Each request gets a unique id from the shared counter and a deadline
                        // five seconds ahead.
                        QueueOutput(new PluginRequest($"WriteTag-{Interlocked.Increment(ref nextRequestIndex)}", "WriteTag",
                            new WriteTagRequest(deviceAddr, value), GalvotraTime.UtcNow.AddSeconds(5)));
                    }
                    await Task.Delay(200, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                logger.LogError(ex, "Modbus server export stopped");
            }
            finally
            {
                foreach (var key in caches.Keys)
                    dataSource.ForgetUnitChannelInterest(this, key);
            }
        }, ct);
    }

    protected override void CleanupConnection(bool force = false)
    {
        exportLoop?.Cancel();
        exportLoop = null;
        base.CleanupConnection(force);
    }
}

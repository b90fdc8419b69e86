/*
 * Exports Galvotra tag data to an OPC UA server plugin process by queuing node writes as plugin
 * requests. Loading a profile builds an export list from the channel map, parsing each DeviceAddr
 * into a source unit channel and three target node ids for the value, the last-update time and the
 * flags. On start the driver sends a subscription request for the mapped addresses and registers
 * interest in each unit channel with the data source, keeping the caches it returns. The
 * subscription response moves the driver to Running and starts a background loop that reads each
 * channel's main tag every 200 ms and writes what changed. Cleanup stops the loop and withdraws
 * the registered interest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Galvotra.Servers;
using Galvotra.Tags;

namespace Galvotra.Opc;
public sealed class OpcUaServerDriver : PluginDriver, IServerDriver, IPseudoDriver
{
    private IServerDataSource? _dataSource;

    private string? _subscriptionReqId;

    /// <summary>
    /// One export target: the source unit channel, the three node ids derived from its DeviceAddr,
    /// and the type the value is converted to before writing.
    /// </summary>
    private sealed record ExportEntry(UnitChannelKey UnitChannelKey, string ValueNodeId, string LastUpdateNodeId, string FlagsNodeId, TagValueType DesiredValueType);

    // channel caches (per unit/channel) to compute Value+LastUpdate+Flags
    private readonly ConcurrentDictionary<UnitChannelKey, DynamicData.IObservableCache<Tag, TagKey>> _channelCaches = new();

    // Using Task.Run loop.
    private System.Threading.CancellationTokenSource? _exportLoopCts;

    // Sending /////////////////////////////////////////////////////////
    private readonly List<ExportEntry> _exports = new();

    /// <summary>
    /// Distinct unit channels referenced by the export map; several exports can share one key, so
    /// interest is registered once per channel.
    /// </summary>
    private readonly HashSet<UnitChannelKey> _interestKeys = new();

    public OpcUaServerDriver(int deviceId, Uri uri, IServerDataSource dataSource)
        : base(deviceId, uri, "Galvotra.Opc.Ua.Server.exe")
    {
        _dataSource = dataSource;
        // Subscription and interest registration run on Started, using Profile and the keys that
        // LoadProfileFromJson built earlier.
        this.Started += OnStarted;
    }

    private void OnStarted(object? sender, EventArgs e)
    {
        // Without a profile exposing a non-empty channel map nothing is subscribed, and since only
        // the subscription response starts the export loop, it does not run.
        if (Profile is IDeviceProfileWithChannelMap map && map.ChannelsCount > 0)
        {
            // The raw DeviceAddr strings of every rule are sent, including rules that
            // BuildExportMap skipped.
            SendSubscriptionRequest(map.ChannelMap.Select(x => x.DeviceAddr));

            // Tell MainTagSource we want updates for mapped channels
            foreach (var key in _interestKeys)
            {
                // A null cache is not stored; GetOrRecordChannelCache retries the registration
                // from the export loop.
                var cache = _dataSource!.RecordUnitChannelInterest(this, key);
                if (cache is not null)
                    _channelCaches[key] = cache;
            }
        }
    }

    private void SendSubscriptionRequest(IEnumerable<string> nodeIds)
    {
        // The id is also kept in _subscriptionReqId, and the request expires 30 seconds after
        // queuing.
        var reqId = Guid.NewGuid().ToString("N");
        _subscriptionReqId = reqId;
        var req = new SubscriptionRequest(nodeIds);
        var pluginReq = new PluginRequest(reqId, "Subscription", req, GalvotraTime.UtcNow.AddSeconds(30));
        base.QueueOutput(pluginReq);
    }

    protected override Task OnNotification(string kind, JsonElement notification, CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    protected override void RequestProfile()
    {
        // This driver cannot obtain a profile from the device, so a profile request fails the
        // configuration.
        FailConfig("OPC UA server нуждается в карте каналов");
    }

    protected override Task OnResponse(string op, PluginMessage request, JsonElement message, CancellationToken ct = default)
    {
        if (request is SubscriptionRequest subscriptionReq)
        {
            // Only Configuring is advanced to Running; any subscription response still restarts
            // the export loop.
            if (State == DriverState.Configuring) State = DriverState.Running;

            // Start exporting loop after subscription is established
            StartExportLoop();
            return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }

    public override IDeviceProfile? LoadProfileFromJson(JsonElement json)
    {
        // A JSON null deserializes to null and is turned into a JsonException.
        var profile = JsonSerializer.Deserialize<OpcUaProfile>(json, Json.Options) ?? throw new JsonException();

        var vc = new ValidationContext(this);
        var validationResults = profile.Validate(vc);
        // On validation errors the export map and Profile stay as they were and null is returned.
        if (validationResults.Any())
        {
            NotifyDeviceError(new DeviceError($"Карта каналов содержит ошибки: {string.Join("; ", validationResults)}.", false));
            return null;
        }

        // The export map is rebuilt before Profile is assigned.
        BuildExportMap(profile);

        Profile = profile;
        return profile;
    }

    private void BuildExportMap(OpcUaProfile profile)
    {
        // Both collections are reset so a reloaded profile replaces the previous export list
        // instead of adding to it.
        _exports.Clear();
        _interestKeys.Clear();

        if (profile.ChannelMap is null) return;

        foreach (var rule in profile.ChannelMap)
        {
            // Parse Galvotra source
            if (!ServerMapAddr.TryParse(rule.DeviceAddr, out var galvotraConfigAddr, out string? parseErr))
            {
                logger.LogWarning("Bad DeviceAddr in channel map '{name}': {err}. Raw='{raw}'", rule.Name, parseErr, rule.DeviceAddr);
                continue;
            }

            var category = rule.Category;
            var valueType = rule.ValueType;

            if (category is null || valueType is null)
            {
                logger.LogWarning("Bad mapping rule '{name}': category or value type is null", rule.Name);
                continue;
            }

            if (!TryBuildUaNodeIds(galvotraConfigAddr.TargetKv, out var valueNodeId, out var lastUpdateNodeId, out var flagsNodeId, out var nodeParseErr))
            {
                logger.LogWarning("Bad UA target in mapping '{name}': {err}. Raw='{raw}'", rule.Name, nodeParseErr, rule.DeviceAddr);
                continue;
            }

            // Rules pointing at the same unit and channel share one key, and so one cache.
            var uc = new UnitChannelKey(galvotraConfigAddr.Uid, galvotraConfigAddr.UnitChannel);
            _interestKeys.Add(uc);
            _exports.Add(new ExportEntry(uc, valueNodeId, lastUpdateNodeId, flagsNodeId, valueType));
        }

        logger.LogInformation("OPC UA server export map built: {cnt} exports, {ch} unit channels", _exports.Count, _interestKeys.Count);
    }

    public static bool TryBuildUaNodeIds(
        IReadOnlyDictionary<string, string> targetKv,
        out string valueNodeId,
        out string lastUpdateNodeId,
        out string flagsNodeId,
        out string? error)
    {
        // Outputs start empty so every failure path returns defined values.
        valueNodeId = lastUpdateNodeId = flagsNodeId = string.Empty;
        error = null;

        // Required: ns
        if (!targetKv.TryGetValue("ns", out var ns) || string.IsNullOrWhiteSpace(ns))
        {
            error = "Missing ns=...";
            return false;
        }

        // Either s=... or i=...
        if (targetKv.TryGetValue("s", out var s) && !string.IsNullOrWhiteSpace(s))
        {
            // Convention:
            // * Value at ns=..;s=BASE.Value
            // * LastUpdate  at ns=..;s=BASE.LastUpdate
            // * Flags at ns=..;s=BASE.Flags
            valueNodeId = $"ns={ns};s={s}.Value";
            // For ns=2 and s=Pump1 this yields ns=2;s=Pump1.Value, ns=2;s=Pump1.LastUpdate and
            // ns=2;s=Pump1.Flags.
            lastUpdateNodeId = $"ns={ns};s={s}.LastUpdate";
            flagsNodeId = $"ns={ns};s={s}.Flags";
            return true;
        }

        // s wins when both are present; i must parse as an int, e.g. ns=3 and i=1000 give
        // ns=3;i=1000, ns=3;i=1001 and ns=3;i=1002.
        if (targetKv.TryGetValue("i", out var iStr) && int.TryParse(iStr, out var i))
        {
            // Convention: BASE for value, BASE+1 for LastUpdate, BASE+2 for Flags
            valueNodeId = $"ns={ns};i={i}";
            lastUpdateNodeId = $"ns={ns};i={i + 1}";
            flagsNodeId = $"ns={ns};i={i + 2}";
            return true;
        }

        error = "Expected either s=... or i=... in DeviceAddr";
        return false;
    }

    private void StartExportLoop()
    {
        // Any previous loop is cancelled first, so repeated subscription responses leave one loop
        // running.
        _exportLoopCts?.Cancel();
        _exportLoopCts?.Dispose();
        _exportLoopCts = new System.Threading.CancellationTokenSource();
        var ct = _exportLoopCts.Token;

        // lastSent is local to each loop run, so a restarted loop writes every export once again.
        _ = Task.Run(async () =>
        {
            // Keep last sent value/time/flags to avoid flooding Hub
            var lastSent = new System.Collections.Generic.Dictionary<(UnitChannelKey key, string nodeId), (object? value, uint lastUpdate, ushort flags)>();

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    foreach (var e in _exports)
                    {
                        // Missing caches are requested again on each pass, so a channel registered
                        // late starts exporting without a restart.
                        var cache = GetOrRecordChannelCache(e.UnitChannelKey);
                        if (cache is null) continue;

                        // Only the first MainTag in the channel cache is exported; channels
                        // without one are skipped.
                        var main = cache.Items.OfType<MainTag>().FirstOrDefault();
                        if (main is null) continue;

                        var value = CoerceValue(main.Value, main.ValueType, e.DesiredValueType);
                        var lastUpdate = ToUnixSeconds32(main.DataLastUpdatedAt);

                        ushort flags = CalcFlags(main);

                        // write Value
                        var key = (e.UnitChannelKey, e.ValueNodeId);
                        // Entries are keyed by channel and value node id; when the value,
                        // timestamp or flags differ from the last send, all three nodes are
                        // written in this order.
                        if (!lastSent.TryGetValue(key, out var prev) || !Equals(prev.value, value) || prev.lastUpdate != lastUpdate || prev.flags != flags)
                        {
                            // The state is recorded before the writes are queued.
                            lastSent[key] = (value, lastUpdate, flags);

                            PushValue(e.ValueNodeId, value);
                            PushValue(e.LastUpdateNodeId, lastUpdate);
                            PushValue(e.FlagsNodeId, flags);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends only the current pass; the loop waits and tries again.
                    logger.LogWarning(ex, "OPC UA server export loop iteration failed");
                }

                // Cancellation also interrupts this delay, which throws and ends the task.
                await Task.Delay(200, ct);
            }
        }, ct);
    }

    private DynamicData.IObservableCache<Tag, TagKey>? GetOrRecordChannelCache(UnitChannelKey key)
    {
        if (_channelCaches.TryGetValue(key, out var cache)) return cache;

        // try re-record (in case cache cleared)
        var recorded = _dataSource!.RecordUnitChannelInterest(this, key);
        // A null result is not cached, so registration is tried again on the next access.
        if (recorded is not null)
        {
            _channelCaches[key] = recorded;
            return recorded;
        }

        return null;
    }

    protected override void CleanupConnection(bool force = false)
    {
        // The loop is stopped before interest is withdrawn and the caches are cleared.
        _exportLoopCts?.Cancel();
        _exportLoopCts?.Dispose();
        _exportLoopCts = null;

        foreach (var key in _interestKeys)
            _dataSource!.ForgetUnitChannelInterest(this, key);

        _channelCaches.Clear();

        base.CleanupConnection(force);
    }

    private static object? CoerceValue(object? value, TagValueType sourceType, TagValueType desiredType)
    {
        // A null source value is exported as the desired type's default, not as null.
        if (value is null) return desiredType.DefaultValue;
        try
        {
            if (desiredType == sourceType) return value;
            // Any exception from ConvertTo also falls back to the desired type's default.
            return sourceType.ConvertTo(value, desiredType);
        }
        catch
        {
            // fallback to desired default
            return desiredType.DefaultValue;
        }
    }

    private static uint ToUnixSeconds32(DateTimeOffset dt)
    {
        // An unset timestamp maps to 0; other times become whole seconds since the Unix epoch,
        // clamped to 0..uint.MaxValue, so 90.7 seconds after the epoch gives 90 and any earlier
        // time gives 0.
        if (dt == default) return 0;
        var seconds = (long)(dt - DateTimeOffset.UnixEpoch).TotalSeconds;
        if (seconds < 0) seconds = 0;
        if (seconds > uint.MaxValue) seconds = uint.MaxValue;
        return (uint)seconds;
    }

    private static ushort CalcFlags(MainTag main)
    {
        // Bit 0 marks a status other than Good, bit 1 Warn and bit 2 Emg; Warn and Emg with a Good
        // status give 0x0006.
        ushort flags = 0;

        // Bit0 = Status != Good
        // Status subtag exists in MainTag. Compare by UaStatus.
        var statusTag = main.GetSubtag(TagCategory.Status);
        var statusRaw = statusTag?.Value;
        // A missing Status subtag or a null status value leaves bit 0 clear.
        if (statusRaw is not null)
        {
            // statusRaw is "UA Status" uint32/int32 numeric form
            uint ua;
            // Negative int or long statuses keep their unsigned bit pattern; other types go
            // through Convert.ToUInt32, whose exception for an unconvertible value fails the whole
            // loop pass.
            switch (statusRaw)
            {
                case uint u: ua = u; break;
                case int i: ua = (uint)i; break;
                case long l: ua = (uint)l; break;
                default:
                    // try convert
                    ua = Convert.ToUInt32(statusRaw);
                    break;
            }
            if (ua != TagStatus.Good.UaStatus) flags |= 0x0001;
        }

        if (main.Warn) flags |= 0x0002;
        if (main.Emg) flags |= 0x0004;

        return flags;
    }

    public void PushValue(string nodeId, object? value, TimeSpan? timeout = null)
    {
        // Blank node ids are dropped without a request; a successful TryBuildUaNodeIds never
        // yields one.
        if (string.IsNullOrWhiteSpace(nodeId)) return;

        var reqId = Guid.NewGuid().ToString("N");
        var req = new WriteTagRequest(nodeId, value);
        // Each write gets a fresh id and expires after 5 seconds unless a timeout is passed.
        var pluginReq = new PluginRequest(reqId, "WriteTag", req, GalvotraTime.UtcNow.Add(timeout ?? TimeSpan.FromSeconds(5)));
        base.QueueOutput(pluginReq);
    }
}

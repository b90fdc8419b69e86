using System.Collections.Concurrent;
using DynamicData;
using Microsoft.Extensions.Logging;
using Galvotra.Channels;
using Galvotra.Tags;

namespace Galvotra;

/// <summary>
/// Units and their computed channels: each channel is computed again when a tag it mentions changes, producers before
/// their consumers (<see cref="UnitChannelOrder"/>); channels caught in a cycle are computed once a pass, with the
/// values of the pass before.
/// </summary>
public sealed partial class Hub : IExpressionTagSource
{
    private readonly ConcurrentDictionary<int, Unit> units = new();
    private readonly List<IDisposable> unitWatches = [];
    private readonly ConcurrentQueue<TagKey> changedKeys = new();
    private readonly SemaphoreSlim calcSignal = new(0);
    private Dictionary<TagKey, List<UnitChannel>> consumers = [];
    private Dictionary<UnitChannelKey, List<UnitChannel>> channelConsumers = [];
    private List<UnitChannel> order = [];
    private HashSet<UnitChannel> cycled = [];
    private volatile bool calcAll;

    private void SyncUnits(IEnumerable<UnitRecord> unitRecords, IEnumerable<UnitChannelRecord> channelRecords)
    {
        lock (calcSignal)
        {
            foreach (var watch in unitWatches)
                watch.Dispose();
            unitWatches.Clear();
            foreach (var unit in units.Values)
            {
                // Their tags leave the index as well: a unit or channel gone, or a tag its channel no longer has, takes no writes.
                foreach (var tag in unit.Tags.Items)
                    ForgetTag(tag);
                foreach (var channel in unit.Channels.Items)
                    channel.Dispose();
            }
            units.Clear();

            var parser = new ChannelSourceParser();
            var channelsByUnit = channelRecords.ToLookup(c => c.Uid);
            foreach (var rec in unitRecords)
            {
                var unit = new Unit(rec.Id)
                {
                    Name = rec.Name, Description = rec.Description, HandledBy = rec.HandledBy,
                    CreatedAt = rec.CreatedAt, LastUpdatedAt = rec.LastUpdatedAt, DeletedAt = rec.DeletedAt,
                };
                foreach (var chRec in channelsByUnit[rec.Id])
                {
                    IChannelExpression? expr = null;
                    if (!string.IsNullOrWhiteSpace(chRec.Expr) && !parser.TryParse(chRec.Expr, out expr))
                        logger.LogWarning("unit {uid} channel {no}: invalid expression '{expr}'", chRec.Uid, chRec.UnitChannelNo, chRec.Expr);
                    unit.Channels.AddOrUpdate(new UnitChannel(chRec.Key, TagValueType.LookupById(chRec.TagValueTypeId ?? 0), expr)
                    {
                        Name = chRec.Name, Description = chRec.Description, LastUpdatedAt = chRec.LastUpdatedAt,
                    });
                }
                units[unit.Id] = unit;
            }
            BuildCalcOrder();
            foreach (var unit in units.Values)
                unitWatches.Add(WatchTags(unit));
            RenewInterests();
        }
        calcAll = true;
        calcSignal.Release();
    }

    /// <summary>The key a channel's expression reads, made absolute; a unit channel's main tag is "Ch N" of its unit.</summary>
    private static IEnumerable<TagKey> ProducerKeys(UnitChannel channel)
        => channel.Expr?.MentionedTags.Select(k => k.ResolveTagKey(channel)) ?? [];

    private static UnitChannelKey? ChannelKeyOf(TagKey key)
        => key.DeviceId == 0 && key.Addr.StartsWith("Ch ") && int.TryParse(key.Addr[3..], out int no)
            ? new UnitChannelKey(key.Uid, no) : null;

    private void BuildCalcOrder()
    {
        var channels = units.Values.SelectMany(u => u.Channels.Items).ToDictionary(c => c.Key);
        var edges = new List<(UnitChannelKey, UnitChannelKey)>();
        consumers = [];
        channelConsumers = [];
        foreach (var channel in channels.Values)
        {
            foreach (var producer in ProducerKeys(channel))
            {
                if (ChannelKeyOf(producer) is { } src)
                {
                    if (channels.ContainsKey(src))
                        edges.Add((src, channel.Key));
                    AddConsumer(channelConsumers, src, channel);
                }
                else
                    AddConsumer(consumers, producer, channel);
            }
        }
        var (queue, cycledKeys) = UnitChannelOrder.BuildEvaluationQueue(edges, channels.Keys);
        order = queue.Select(k => channels[k]).ToList();
        cycled = cycledKeys.Select(k => channels[k]).ToHashSet();
        if (cycled.Count > 0)
            logger.LogWarning("unit channels in a dependency cycle (computed with one step delay): {channels}",
                string.Join(", ", cycledKeys.Select(k => $"{k.Uid}/{k.No}")));
    }

    private void OnTagChanged(Tag tag)
    {
        changedKeys.Enqueue(tag.Key);
        calcSignal.Release();
    }

    /// <summary>The channels that read the tag: by its exact key, or by "Ch N" whatever category the channel has now.</summary>
    private IEnumerable<UnitChannel> ConsumersOf(TagKey key)
        => (ChannelKeyOf(key) is { } ch ? channelConsumers.GetValueOrDefault(ch) : consumers.GetValueOrDefault(key)) ?? [];

    private static void AddConsumer<TKey>(Dictionary<TKey, List<UnitChannel>> map, TKey key, UnitChannel channel) where TKey : notnull
    {
        if (!map.TryGetValue(key, out var list))
            map[key] = list = [];
        list.Add(channel);
    }

    private async Task CalcLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await calcSignal.WaitAsync(ct).ConfigureAwait(false);
            lock (calcSignal)
                CalcPass();
        }
    }

    /// <summary>
    /// Computes the channels that read a changed tag, in evaluation order; what they change in turn is taken into
    /// the same pass, except that a channel in a cycle does not start its cycle again.
    /// </summary>
    private void CalcPass()
    {
        var dirty = calcAll ? order.Concat(cycled).ToHashSet() : [];
        calcAll = false;
        void Collect(bool fromCycle)
        {
            while (changedKeys.TryDequeue(out var key))
                foreach (var channel in ConsumersOf(key))
                    if (!(fromCycle && cycled.Contains(channel)))
                        dirty.Add(channel);
        }
        Collect(false);
        foreach (var channel in order)
        {
            if (!dirty.Remove(channel))
                continue;
            channel.Calc(this);
            Collect(false);
        }
        foreach (var channel in cycled.Where(dirty.Remove).ToArray())
        {
            channel.Calc(this);
            Collect(true);
        }
    }
}

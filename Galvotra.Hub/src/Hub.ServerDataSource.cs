using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DynamicData;
using Galvotra.Tags;

namespace Galvotra;

/// <summary>
/// What the pseudo devices and server drivers read from the hub: the tags of unit channels (following the channel
/// when the units are loaded again, and emitting on value changes), the archive, and the trend store.
/// </summary>
public sealed partial class Hub : IServerDataSource
{
    private readonly ConcurrentDictionary<UnitChannelKey, (BehaviorSubject<UnitChannel?> Channel, ConcurrentDictionary<object, byte> Subscribers)> interests = new();

    private UnitChannel? FindChannel(UnitChannelKey key)
        => units.TryGetValue(key.Uid, out var unit) && unit.Channels.Lookup(key) is { HasValue: true } channel ? channel.Value : null;

    public IObservableCache<Tag, TagKey> RecordUnitChannelInterest(object subscriber, UnitChannelKey unitChannelKey)
    {
        var interest = interests.GetOrAdd(unitChannelKey, key => (new BehaviorSubject<UnitChannel?>(FindChannel(key)), new()));
        interest.Subscribers.TryAdd(subscriber, 0);
        return interest.Channel
            .Select(channel => channel?.Tags ?? new SourceCache<Tag, TagKey>(t => t.Key).AsObservableCache())
            .Switch().AutoRefresh(t => t.Value).AsObservableCache();
    }

    public void ForgetUnitChannelInterest(object subscriber, UnitChannelKey unitChannelKey)
    {
        if (interests.TryGetValue(unitChannelKey, out var interest) && interest.Subscribers.TryRemove(subscriber, out _)
            && interest.Subscribers.IsEmpty && interests.TryRemove(unitChannelKey, out _))
            interest.Channel.OnCompleted();
    }

    /// <summary>Hands the channels of units loaded again to those who read them.</summary>
    private void RenewInterests()
    {
        foreach (var (key, interest) in interests)
            interest.Channel.OnNext(FindChannel(key));
    }

    Tag IServerDataSource.LookupTag(TagKey tagKey) => LookupTag(tagKey)!;

    public Task<List<ArchiveRecord>> GetArchiveAsync(int uid, int unitChannelNo, DateTimeOffset from, DateTimeOffset to,
        int? quality = null, int? limit = null, CancellationToken ct = default)
        => Task.Run(() => dataSource.GetArchive(uid, unitChannelNo, from, to, quality, limit), ct);

    public void SendTrend(IEnumerable<ThinnedArchiveRecord> rows) => dataSource.SendToThinnedArchive(rows);
}

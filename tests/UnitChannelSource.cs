/*
 * Serves a single unit channel as an IServerDataSource. Every interest request, whatever its key,
 * gets the same cache holding only Tag, so a server under test sees whatever the test writes to
 * Tag. Lookups, archive reads and trends throw.
 */
using DynamicData;
using Galvotra.Tags;

namespace Galvotra.Tests;

/// <summary>The hub side of a server device (ModbusSrv, OPC UA server): one unit channel whose main tag the test sets.</summary>
sealed class UnitChannelSource : IServerDataSource
{
    public readonly MainTag Tag = new(0, 1, "x", TagCategory.Val, "x", TagValueType.Float, false);
    /// <summary>
    /// Keyed by each tag's Key, so adding the same tag again replaces it instead of duplicating it.
    /// </summary>
    readonly SourceCache<Tag, TagKey> cache = new(t => t.Key);
    public UnitChannelSource() => cache.AddOrUpdate(Tag);
    public IObservableCache<Tag, TagKey> RecordUnitChannelInterest(object subscriber, UnitChannelKey key) => cache.AsObservableCache();
    public void ForgetUnitChannelInterest(object subscriber, UnitChannelKey key) { }
    public Tag LookupTag(TagKey tagKey) => throw new NotSupportedException();
    public Task<List<ArchiveRecord>> GetArchiveAsync(int uid, int unitChannelNo, DateTimeOffset from, DateTimeOffset to,
        int? quality = null, int? limit = null, CancellationToken ct = default) => throw new NotSupportedException();
    public void SendTrend(IEnumerable<ThinnedArchiveRecord> rows) => throw new NotSupportedException();
}

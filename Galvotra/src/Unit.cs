using DynamicData;
using Metalama.Patterns.Observability;
using System.ComponentModel;
using Galvotra.Tags;
namespace Galvotra;

[Observable]
public class Unit : ITagsOwner, IHaveTimestamps, IHaveCreateTimestamp, IHaveUpdateTimestamp, IHaveDeleteTimestamp
{
    public Unit(int id)
    {
        Id = id;
        // The value starts at a zero TimeSpan so the unboxing cast in TotalOpTime_Source never
        // meets null.
        totalOpTimeTag = new(0, Id, TagCategory.TotalOpTime, false)
        { Value = default(TimeSpan) };
        unitTags.AddOrUpdate(totalOpTimeTag);
        // Tags merges this unit's own tags with every channel's tags, and follows channels as they
        // are added or removed.
        Tags = ObservableCacheEx
            .MergeChangeSets(unitTags.Connect(), ObservableCacheEx.TransformMany(
                Channels.Connect(),
                x => x.Tags,
                x => x.Key))
            .AsObservableCache();
    }

    /// <summary>
    /// Primary key; auto-gen by PostgreSql
    /// </summary>
    public int Id { get; }
    public required string Name { get; set; }
    public required string Description { get; set; }
    /// <summary>
    /// optional link to local asset
    /// </summary>
    public Guid HandledBy { get; set; }

    private readonly SourceCache<Tag, TagKey> unitTags = new(t => t.Key);
    public IObservableCache<Tag, TagKey> Tags { get; }
    #region Channels
    public SourceCache<UnitChannel, UnitChannelKey> Channels { get; } = new(uc => uc.Key);

    #endregion
    public required DateTimeOffset CreatedAt { get; set; }
    public required DateTimeOffset LastUpdatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    /// <summary>
    /// name for connection-scope sequence which is autoincremented for every channel information
    /// record while loading raw channel data. Used as the first component of channels hypertable k-uid
    /// </summary>
    public string ChSequenceName => $"unit_{Id}_ch_seq";
    #region Hours Counter
    /// <summary>
    /// Writes only when the value differs, so setting an equal value leaves the tag untouched.
    /// </summary>
    public TimeSpan TotalOpTime { get => TotalOpTime_Source; set { if (TotalOpTime_Source != value) TotalOpTime_Source = value; } }

    /// <summary>
    /// Hours live in the tag's Value, not in a field.
    /// </summary>
    private TimeSpan TotalOpTime_Source { get=>(TimeSpan)totalOpTimeTag.Value!; set { totalOpTimeTag.Value = value; } }

    private readonly MainTag totalOpTimeTag;

    #endregion

}

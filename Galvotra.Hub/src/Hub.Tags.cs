using System.Collections.Concurrent;
using System.ComponentModel;
using DynamicData;
using Microsoft.Extensions.Logging;
using Galvotra.Channels;
using Galvotra.Tags;

namespace Galvotra;

/// <summary>
/// The tags of every owner (devices, units, unit channels): matched with the stored ones, their value changes written to
/// the data source in batches, and archived where the tag's archive flag is on.
/// </summary>
public sealed partial class Hub
{
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(250);
    private readonly ConcurrentDictionary<TagKey, Tag> tagIndex = new();
    private readonly ConcurrentDictionary<Tag, byte> changedTags = new();

    /// <summary>Keeps the tag index and the data source in step with the owner's tags, until disposed.</summary>
    private IDisposable WatchTags(ITagsOwner owner)
        => owner.Tags.Connect().Subscribe(changes =>
        {
            foreach (var change in changes)
            {
                if (change.Reason is ChangeReason.Remove or ChangeReason.Update)
                    ForgetTag(change.Previous.HasValue ? change.Previous.Value : change.Current);
                if (change.Reason is ChangeReason.Add or ChangeReason.Update)
                    AddTag(change.Current);
            }
        });

    private void AddTag(Tag tag)
    {
        tagIndex[tag.Key] = tag;
        if (StoredTags.TryGetValue(tag.Key, out var stored))
        {
            tag.Id = stored.Id;
            // What a user may write (settings, limits, flags) is kept across restarts; measured values are not.
            if (tag.Category.IsWriteable && stored.Value is not null)
            {
                try
                {
                    tag.Value = stored.ValueType.ConvertTo(stored.Value, tag.ValueType);
                    tag.DataLastUpdatedAt = stored.DataLastUpdatedAt;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "stored value {value} of tag {tag} does not fit its type {type}", stored.Value, tag.FullAddr, tag.ValueType);
                }
            }
            tag.ConfigLastUpdatedAt = stored.ConfigLastUpdatedAt;
            if (!tag.SameConfigWith(stored))
                dataSource.AddOrUpdateTagConfig(tag);
        }
        else
        {
            dataSource.AddOrUpdateTagConfig(tag);
        }
        tag.PropertyChanged += OnTagPropertyChanged;
        tag.ValueUpdatedByUser += OnTagWrittenByUser;
        if (tag.Value is not null)
            changedTags[tag] = 0;
        OnTagChanged(tag);
    }

    private void ForgetTag(Tag tag)
    {
        tag.PropertyChanged -= OnTagPropertyChanged;
        tag.ValueUpdatedByUser -= OnTagWrittenByUser;
        tagIndex.TryRemove(new KeyValuePair<TagKey, Tag>(tag.Key, tag));
    }

    private void OnTagPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An override stands in for the value, so setting or clearing it changes what is written.
        if (e.PropertyName is not (nameof(Tag.Value) or nameof(Tag.OverrideValue)) || sender is not Tag tag)
            return;
        changedTags[tag] = 0;
        OnTagChanged(tag);
    }

    /// <summary>A value a user wrote into a main tag of a plugin device goes on to the device; its subtags stay in the hub.</summary>
    private void OnTagWrittenByUser(object? sender, EventArgs e)
    {
        if (sender is MainTag tag && GetDriver(tag.DeviceId) is PluginDriver plugin && !plugin.WriteTag(tag.Addr, tag.Value))
            logger.LogWarning("{driver}: tag {tag} has no channel to write to", plugin, tag.FullAddr);
    }

    /// <summary>Writes the changed values, then archives the main tags whose archive flag is on.</summary>
    private void FlushChangedTags()
    {
        var batch = changedTags.Keys.Where(t => t.Id != 0).ToArray();
        if (batch.Length == 0)
            return;
        foreach (var tag in batch)
            changedTags.TryRemove(tag, out _);
        try
        {
            dataSource.UpdateTagData(batch);
            var archive = batch.OfType<MainTag>().Where(t => t.IsArchiveEnabled && t.Value is not null)
                .Select(t => new ArchiveRecord(t)).ToArray();
            if (archive.Length > 0)
                dataSource.SendToArchive(archive);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "writing {count} tag values failed", batch.Length);
        }
    }

    private async Task FlushLoop(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(FlushInterval);
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            FlushChangedTags();
    }

    public Tag? LookupTag(TagKey tagKey)
    {
        // "Ch N …" of a unit (as a full address has it) names the tags of channel N, whose address is "Ch N".
        if (tagKey.Uid != 0)
            tagKey = tagKey.ResolveTagKey(null!);
        if (tagIndex.TryGetValue(tagKey, out var tag))
            return tag;
        // A channel's main tag changes its category with its expression; "Ch N" of a unit names it whatever it is.
        return !tagKey.IsSubtag && ChannelKeyOf(tagKey) is { } key && FindChannel(key) is { } channel ? channel.MainTag : null;
    }
}

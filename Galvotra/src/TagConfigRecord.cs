/*
 * Persists a tag's configuration as flat ids and strings. FromTag reduces a Tag to its category
 * and value-type ids. ToTag resolves those ids through the TagCategory and TagValueType lookups,
 * then rebuilds the Tag with Tag.Create. An unknown id makes ToTag or Key throw
 * InvalidOperationException. IsWriteable is stored beside the category id, but the rebuilt Tag
 * uses the category's own flag.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Serialization;

using Galvotra.Tags;

using LinqToDB.Mapping;

using Microsoft.Extensions.Logging;

// ReSharper disable PartialTypeWithSinglePart
namespace Galvotra;

public partial record TagConfigRecord(
    int Id,

    int DeviceId,

    string Addr,

    int Uid,

    int TagCategoryId,

    int ValueTypeId,

    bool IsWriteable,

    string Label,

    DateTimeOffset LastUpdatedAt = default
) : IHaveId
{
    /// <summary>
    /// Shared by all instances and used only to report writeability mismatches in ToTag.
    /// </summary>
    private static readonly ILogger logger = AppConfig.GetLogger<TagConfigRecord>();

    // Conversion from Tag domain object to persistence record
    public static TagConfigRecord FromTag(Tag tag)
        => new(
            Id: tag.Id,
            DeviceId: tag.DeviceId,
            Addr: tag.Addr,   
            Uid: tag.Uid,
            TagCategoryId: tag.Category.Id,
            ValueTypeId: tag.ValueType.Id,
            IsWriteable: tag.Category.IsWriteable,
            Label: tag.Label,
            LastUpdatedAt: tag.ConfigLastUpdatedAt
        );

    // Convert persistence record back to Tag
    public Tag ToTag()
    {
        // An unknown category id throws here, before any Tag is built.
        var category = TagCategory.LookupById(TagCategoryId)
            ?? throw new InvalidOperationException($"Invalid tag category ID: {TagCategoryId}");
        var valueType = TagValueType.LookupById(ValueTypeId)
            ?? throw new InvalidOperationException($"Invalid tag value type ID: {ValueTypeId}");
        
        // Validate consistency
        if (category.IsWriteable != IsWriteable)
        {
            // A mismatch is only logged. The stored IsWriteable is never passed to Tag.Create, so
            // the category's flag wins.
            logger.LogWarning(
                "ToTag: tag \"{tagKey}\" category (ID={catID}) IsWriteable={catIsWriteable}, " +
                "but this record has IsWriteable={thisIsWriteable}; proceeding with category's value",
                Key, category.Id, category.IsWriteable, IsWriteable
            );
        }
        
        return Tag.Create(DeviceId, Uid, Addr, category, Label, valueType);
    }


    // Derived properties (not persisted)
    [JsonIgnore, NotColumn]
    public TagKey Key
    {
        get
        {
            var category = TagCategory.LookupById(TagCategoryId) ?? throw new InvalidOperationException($"Invalid tag category ID: {TagCategoryId}");
                
            // Key is rebuilt on every read. It is marked NotColumn and JsonIgnore, so it is
            // neither mapped to a column nor serialized.
            return new TagKey(DeviceId, Uid, Addr, category);
        }
    }
}

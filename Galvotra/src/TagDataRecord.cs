using System;
using System.Collections.Concurrent;
using System.Linq;

using Galvotra.Tags;

using LinqToDB.Mapping;

// ReSharper disable PartialTypeWithSinglePart
namespace Galvotra;

public partial record TagDataRecord(
    int Id,

    string? Value = null,

    [property: Column(SkipOnInsert = true, SkipOnUpdate = true)]
    DateTimeOffset LastUpdatedAt = default
) : IHaveId, IHaveUpdateTimestamp
{
    // Conversion from Tag domain object to persistence record
    public static TagDataRecord FromTag(Tag tag)
        => new(tag.Id, tag.GetStringValue());
}

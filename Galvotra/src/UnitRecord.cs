/*
 * Maps a units row whose Id is an identity column, so the database assigns it on insert.
 */
using LinqToDB.Mapping;

namespace Galvotra;

/// <summary>
/// Only Id, ParentId and Name must be passed, while the timestamps default to their default values
/// and Channels defaults to null.
/// </summary>
[Table(Name = "units", Schema = "Galvotra")]
[UsablePostgreSqlInherits("units", SchemaName = "Galvotra")]
public record UnitRecord(
    [property: Identity] int Id,

    int? ParentId,

    string Name,

    string Description = "",

    Guid HandledBy = default,
    
    DateTimeOffset CreatedAt = default,
    
    DateTimeOffset LastUpdatedAt = default,
    
    DateTimeOffset? DeletedAt = default,

    UnitChannelRecord[]? Channels = null
) : IHaveId, IHaveTimestamps;

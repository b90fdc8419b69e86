/*
 * Maps a unit_channels row keyed by Uid plus UnitChannelNo, and exposes that pair as one key
 * value.
 */
using System.Text.Json.Serialization;
using LinqToDB.Mapping;

namespace Galvotra;

[Table(Name = "unit_channels", Schema = "Galvotra")]
[UsablePostgreSqlInherits("unit_channels", SchemaName = "Galvotra")]
public record UnitChannelRecord(
    [property: PrimaryKey(0)] int Uid,
    [property: PrimaryKey(1)] int UnitChannelNo,
    string Name,
    string Description,
    int? TagValueTypeId,
    int? DeviceId,
    string? Expr,
    DateTimeOffset LastUpdatedAt = default
) : IHaveUpdateTimestamp
{
    
    /// <summary>
    /// Built anew on each read; it is neither a column nor serialized to JSON.
    /// </summary>
    [property: JsonIgnore][property: NotColumn] public UnitChannelKey Key => new UnitChannelKey(Uid, UnitChannelNo);
}

/*
 * Maps a network_nodes row, keyed by Guid alone.
 */
using LinqToDB.Mapping;

namespace Galvotra;

/// <summary>
/// IsAllowed defaults to true when it is not passed.
/// </summary>
[Table(Name = "network_nodes", Schema = "Galvotra")]
[UsablePostgreSqlInherits("network_nodes", SchemaName = "Galvotra")]
public record NetworkNodeRecord(
    [property: PrimaryKey] Guid Guid,
    DateTimeOffset LastActivityAt,
    bool IsAllowed = true
);

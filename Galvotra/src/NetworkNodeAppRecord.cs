/*
 * Maps a row of the Galvotra network_node_app table to an immutable record.
 */
using LinqToDB;
using LinqToDB.Mapping;

namespace Galvotra;

/// <summary>
/// The composite key orders Guid first and AppName second, and Config and Status are JSON strings
/// mapped as binary JSON.
/// </summary>
[Table(Name = "network_node_app", Schema = "Galvotra")]
[UsablePostgreSqlInherits("network_node_app", SchemaName = "Galvotra")]
public record NetworkNodeAppRecord(
    [property: PrimaryKey(0)] Guid Guid,
    [property: PrimaryKey(1)] string AppName,
    [property: DataType(DataType.BinaryJson)] string Config,
    [property: DataType(DataType.BinaryJson)] string Status,
    DateTimeOffset LastUpdatedAt
) : IHaveUpdateTimestamp;

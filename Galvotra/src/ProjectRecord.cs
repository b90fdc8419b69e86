/*
 * Row shape for a project: id, name, settings mapped as JSON, and created, updated and optional
 * deleted timestamps.
 */
using System;
using System.Collections.Concurrent;

using LinqToDB;
using LinqToDB.Mapping;

namespace Galvotra;

public record ProjectRecord(
    int Id,

    string Name,

    [property: DataType(DataType.Json)]
    string Settings,

    DateTimeOffset CreatedAt = default,

    DateTimeOffset LastUpdatedAt = default,

    DateTimeOffset? DeletedAt = null
) : IHaveId, IHaveTimestamps;

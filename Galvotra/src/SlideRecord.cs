/*
 * Row shape for a project's named slide: contents mapped as binary JSON, and created, updated and
 * optional deleted timestamps.
 */
using System;
using System.Collections.Concurrent;

using LinqToDB;
using LinqToDB.Mapping;

namespace Galvotra;

public record SlideRecord(
    int ProjectId,

    string Name,

    [property: DataType(DataType.BinaryJson)]
    string Contents,

    DateTimeOffset CreatedAt = default,

    DateTimeOffset LastUpdatedAt = default,

    DateTimeOffset? DeletedAt = null
) : IHaveTimestamps;

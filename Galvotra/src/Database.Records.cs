/*
 * Immutable positional records hold a device row and its model row, each exposing an Id through
 * IHaveId.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Galvotra;

/// <summary>
/// CreatedAt and LastUpdatedAt default to DateTimeOffset.MinValue when omitted.
/// </summary>
public record DeviceRecord 
    (int Id
    , string Uri
    , int ModelId
    , Guid? HandledBy = null
    , int? GroupNo = null
    , string Name = ""
    , string Description = ""
    , DateTimeOffset CreatedAt = default
    , DateTimeOffset LastUpdatedAt = default
    , DateTimeOffset? DeletedAt = null
    ) : IHaveId, IHaveTimestamps;

public record DeviceModelRecord(int Id, string Name, string PluginName) : IHaveId;

/*
 * Immutable records describing a listed tag: each item holds name, type, value, identifiers,
 * browse path, access, an optional timestamp and status code, and may link one parent and an array
 * of reference records.
 */
using System;

namespace Galvotra.Opc;

public sealed record UaRefLink(
    string ReferenceTypeId,
    string ReferenceTypeName,
    bool IsForward,
    string TargetNodeId,
    string TargetNodeClass,
    string TargetBrowseName);

public sealed record UaParentLink(
    string NodeId,
    string BrowseName,
    string ReferenceTypeId,
    string ReferenceTypeName,
    bool IsForward);

/// <summary>
/// Parent and References default to null, so an item can be built without any link data.
/// </summary>
public sealed record UaListServerTagsItem(
    string Name,
    string DataType,
    object Value,
    string NodeId,
    string Address,
    int Namespace,
    string BrowsePath,
    string Access,
    DateTimeOffset? SourceTimestamp,
    uint StatusCode,
    UaParentLink? Parent = null,
    UaRefLink[]? References = null);

public sealed record UaNodeDef(string NodeId, string DataType, string Access);

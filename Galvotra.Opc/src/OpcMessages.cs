/*
 * Declares immutable plugin messages carrying a tag value update and one page of listed server
 * tags.
 */
using System.Collections.Generic;
using Galvotra.Tags;

namespace Galvotra.Opc;

public sealed record TagUpdateMessage(string NodeId, object Value, TagQuality Quality) : PluginMessage;

public sealed record ListTagsResponse(
    IReadOnlyList<UaListServerTagsItem> Items,
    string NextContinuationToken,
    int PageSize) : PluginMessage;

/*
 * Walks an OPC UA address space breadth-first from a start node, following forward hierarchical
 * references through objects down to a depth limit, and collects variable nodes into a page. For
 * each collected variable it can batch-read the current value. It reads data type and access level
 * one variable at a time, builds a parent link, and can add extra reference links. The traversal
 * queue left over when the page fills is serialized into a base64 JSON continuation token. Passing
 * that token back rebuilds the queue so the walk resumes where it stopped.
 */
using System.Text;
using System.Text.Json;
using Opc.Ua;
using Opc.Ua.Client;

namespace Galvotra.Opc.Ua.Client.Infrastructure;

internal static class UaBrowsing
{
    public static async Task<(List<UaListServerTagsItem>, string? nextContinuationToken)>
        BrowseVariablesPagedAsync(
            ISession session,
            string? startNodeId,
            bool includeValues,
            int pageSize,
            string? continuationToken,
            int maxDepth,
            int[] namespaceFilter,
            int readBatchSize,
            bool includeReferences,
            string referencesMode,
            int referencesLimit,
            CancellationToken ct)
    {
        NodeId start = NodeId.Parse(startNodeId);
        // The queue holds (node, depth) pairs. A fresh walk seeds it with the start node at depth
        // 0, while a token restores the queue saved by the previous page.
        var queue = continuationToken is null
            ? new Queue<(NodeId node, int depth)>([(start, 0)])
            : DecodeQueue(continuationToken);

        var variables = new List<(ReferenceDescription rd, NodeId parent)>(capacity: pageSize);

        // The page size is checked only before browsing each node, and every matching variable of
        // that node is then added. A page can therefore exceed pageSize: with pageSize 10, 8
        // already gathered and a node holding 5 variables, the page has 13. Cancellation ends this
        // loop without throwing.
        while (queue.Count > 0 && variables.Count < pageSize && !ct.IsCancellationRequested)
        {
            var (nodeId, depth) = queue.Dequeue();
            if (depth > maxDepth) continue;

            // Only forward hierarchical references, subtypes included, whose targets are objects
            // or variables.
            var browseDescription = new BrowseDescription
            {
                NodeId = nodeId,
                BrowseDirection = BrowseDirection.Forward,
                ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                IncludeSubtypes = true,
                NodeClassMask = (uint)(NodeClass.Variable | NodeClass.Object),
                ResultMask = (uint)BrowseResultMask.All
            };

            var browseResult = await session.BrowseAsync(
                null,
                null,
                0,
                new BrowseDescriptionCollection { browseDescription },
                ct).ConfigureAwait(false);

            // A missing result or a null reference list is treated as a node with no children.
            var references = browseResult.Results?.Count > 0
                ? browseResult.Results[0].References ?? []
                : [];

            foreach (var rd in references)
            {
                // Objects are queued one level deeper only while below maxDepth. With maxDepth 1,
                // the start node's child objects are browsed, but their children are not.
                if ((rd.NodeClass & NodeClass.Object) != 0 && depth < maxDepth)
                {
                    var child = ExpandedNodeId.ToNodeId(rd.NodeId, session.NamespaceUris);
                    // A child whose conversion yields null is dropped from the walk.
                    if (child != null) queue.Enqueue((child, depth + 1));
                }

                if ((rd.NodeClass & NodeClass.Variable) != 0)
                {
                    // An empty filter keeps every variable. Otherwise the reference's namespace
                    // index must be listed, so a filter of [2] keeps only ns=2 variables.
                    if (namespaceFilter.Length > 0)
                    {
                        int effIndex = rd.NodeId.NamespaceIndex;
                        if (!namespaceFilter.Contains(effIndex)) continue;
                    }

                    // The browsed node is stored as the parent and later becomes the item's parent
                    // link.
                    variables.Add((rd, nodeId));
                }
            }
        }

        // Without values, the empty map leaves every item with a null value, no timestamp and a
        // Bad status.
        var valuesById = includeValues && variables.Count > 0
            ? await ReadValuesAsync(session, variables, readBatchSize, ct)
            : new Dictionary<NodeId, DataValue>(0);

        var items = new List<UaListServerTagsItem>(variables.Count);
        foreach (var (rd, parent) in variables)
        {
            var nid = ExpandedNodeId.ToNodeId(rd.NodeId, session.NamespaceUris);

            string? dataTypeName = null;
            // These defaults stay in place when the read or name lookup fails, because the catch
            // below swallows the error.
            string access = "r";

            try
            {
                // This is one extra read round trip per variable. Results are taken by position,
                // so the DataType entry must stay first and AccessLevel second.
                var attrs = new ReadValueIdCollection
                {
                    new ReadValueId {NodeId = nid, AttributeId = Attributes.DataType},
                    new ReadValueId {NodeId = nid, AttributeId = Attributes.AccessLevel}
                };

                var res = await session.ReadAsync(null, 0, TimestampsToReturn.Neither, attrs, ct).ConfigureAwait(false);
                var results = res.Results ?? [];

                // DataType attribute: NodeId
                if (results.Count > 0 && StatusCode.IsGood(results[0].StatusCode))
                {
                    var attrValue = results[0].Value;
                    if (attrValue is NodeId dt)
                    {
                        // BEST-EFFORT: lookup display name in cache, fall back to dt.ToString()
                        var name = await session.NodeCache.GetDisplayTextAsync(dt).ConfigureAwait(false);
                        dataTypeName = string.IsNullOrWhiteSpace(name) ? dt.ToString() : name;
                    }
                }

                // AccessLevel
                if (results.Count > 1 && StatusCode.IsGood(results[1].StatusCode))
                {
                    var attrValue = results[1].Value;
                    if (attrValue is byte b)
                    {
                        // Bit 0x01 allows reading and 0x02 allows writing. 0x03 gives "rw" and
                        // 0x02 gives "w". 0x01 and also 0x00 give "r".
                        bool canRead = (b & 0x01) != 0; // CurrentRead
                        bool canWrite = (b & 0x02) != 0; // CurrentWrite
                        access = canRead && canWrite ? "rw" : (canWrite ? "w" : "r");
                    }
                }
            }
            catch
            {
                // leave defaults on error
            }


            object? val = null;
            DateTimeOffset? ts = null;
            uint sc = StatusCodes.Bad; // Bad unless a value was read

            // ReadValuesAsync keys its map by the same converted NodeId, so the lookup matches
            // only when both conversions agree.
            if (valuesById.TryGetValue(nid, out var dv) && dv is not null)
            {
                // A source timestamp equal to DateTime.MinValue means none was returned, and ts
                // then stays null.
                val = dv.WrappedValue.Value;
                // Source timestamp → Hub.SourceTimestampUtc (UTC offset)
                if (dv.SourceTimestamp != DateTime.MinValue)
                    ts = new DateTimeOffset(dv.SourceTimestamp, TimeSpan.Zero);
                sc = dv.StatusCode.Code;
            }

            // A parent link is built for every item, whether or not references were requested.
            // Display names come from the session's node cache.
            var refParent = new UaParentLink(
                NodeId: parent.ToString(),
                BrowseName: await session.NodeCache.GetDisplayTextAsync(parent).ConfigureAwait(false),
                ReferenceTypeId: rd.ReferenceTypeId.ToString(),
                ReferenceTypeName: await session.NodeCache
                    .GetDisplayTextAsync(rd.ReferenceTypeId)
                    .ConfigureAwait(false),
                IsForward: rd.IsForward);

            // The name is the display text, then the browse name, then the NodeId string. Address
            // is "opcua:" followed by the NodeId string.
            var item = new UaListServerTagsItem(
                Name: rd.DisplayName.Text ?? rd.BrowseName?.Name ?? nid.ToString(),
                DataType: dataTypeName,
                Value: val,
                NodeId: nid.ToString(),
                Address: $"opcua:{nid}",
                Namespace: nid.NamespaceIndex,
                BrowsePath: rd.DisplayName?.Text,
                Access: access,
                SourceTimestamp: ts,
                StatusCode: sc) { Parent = refParent };

            // Mode "parent" adds nothing beyond the parent link. Any other mode goes to
            // BrowseLinksAsync, which adds links only for "forward", "inverse" or "both".
            if (includeReferences && !string.Equals(referencesMode, "parent", StringComparison.OrdinalIgnoreCase))
            {
                var links = await BrowseLinksAsync(session, nid, referencesMode, referencesLimit, ct).ConfigureAwait(false);
                // The record is copied with its References replaced.
                item = item with { References = links.ToArray() };
            }

            items.Add(item);
        }

        // A leftover queue becomes the next token. An empty queue returns null, which marks the
        // last page.
        string? next = queue.Count > 0 ? EncodeQueue(queue) : null;
        return (items, next);
    }

    /// <summary>
    /// Browses references of every type and node class in the requested direction or directions,
    /// keeping at most limit links in total across both sides.
    /// </summary>
    private static async Task<List<UaRefLink>> BrowseLinksAsync(
    ISession session,
    NodeId nid,
    string mode, // "forward" | "inverse" | "both"
    int limit,
    CancellationToken ct)
    {
        var links = new List<UaRefLink>();

        // Both directions append to the one shared list, so the limit counts links from the
        // forward and inverse browses together.
        async Task AddSideAsync(BrowseDirection dir)
        {
            var bd = new BrowseDescription
            {
                NodeId = nid,
                BrowseDirection = dir,
                ReferenceTypeId = null,               // null = any
                IncludeSubtypes = true,
                NodeClassMask = 0,                    // any
                ResultMask = (uint)BrowseResultMask.All
            };

            var resp = await session.BrowseAsync(
                null, null, 0,
                new BrowseDescriptionCollection { bd }, ct)
                .ConfigureAwait(false);

            // A missing result or a null reference list adds nothing for that direction.
            var refs = (resp.Results is { Count: > 0 } r) ? r[0].References : null;
            if (refs is null) return;

            foreach (var rd in refs)
            {
                // The limit is checked before each add, so a limit of 0 or less yields no links.
                if (links.Count >= limit) break;

                // Human-readable reference type name (BEST-EFFORT)
                var refDisplay = await session.NodeCache
                    .GetDisplayTextAsync(rd.ReferenceTypeId)
                    .ConfigureAwait(false);


                links.Add(new UaRefLink(
                    ReferenceTypeId: rd.ReferenceTypeId.ToString(),
                    ReferenceTypeName: refDisplay,
                    IsForward: rd.IsForward,
                    TargetNodeId: rd.NodeId.ToString(),
                    TargetNodeClass: rd.NodeClass.ToString(),
                    TargetBrowseName: rd.BrowseName?.Name));
            }
        }

        // Forward references are taken first. With mode "both", a limit of 5 and 5 forward
        // references, the inverse browse is skipped.
        if (mode.Equals("forward", StringComparison.OrdinalIgnoreCase) ||
            mode.Equals("both", StringComparison.OrdinalIgnoreCase))
            await AddSideAsync(BrowseDirection.Forward);

        if (links.Count < limit &&
            (mode.Equals("inverse", StringComparison.OrdinalIgnoreCase) ||
             mode.Equals("both", StringComparison.OrdinalIgnoreCase)))
            await AddSideAsync(BrowseDirection.Inverse);

        return links;
    }




    /// <summary>
    /// Reads the Value attribute in slices of batch ids, with any batch below 1 treated as 1. For
    /// 250 ids and batch 100, the slices are 0–99, 100–199 and 200–249. Results are matched to ids
    /// by position, and ids with no result are left out of the map.
    /// </summary>
    private static async Task<Dictionary<NodeId, DataValue>> ReadValuesAsync(
        ISession session,
        List<(ReferenceDescription rd, NodeId parent)> vars,
        int batch,
        CancellationToken ct)
    {
        var map = new Dictionary<NodeId, DataValue>(vars.Count);
        var ids = vars.Select(v => ExpandedNodeId.ToNodeId(v.rd.NodeId, session.NamespaceUris)).ToArray();

        for (int i = 0; i < ids.Length; i += Math.Max(batch, 1))
        {
            // Unlike the browse loop, cancellation here throws between batches.
            ct.ThrowIfCancellationRequested();
            var slice = ids.Skip(i).Take(Math.Max(batch, 1)).ToArray();

            var read = await session.ReadAsync(
                null, 0, TimestampsToReturn.Source,
                new ReadValueIdCollection(slice.Select(nid =>
                    new ReadValueId { NodeId = nid, AttributeId = Attributes.Value })),
                ct).ConfigureAwait(false);

            var results = read.Results ?? [];
            for (int j = 0; j < slice.Length; j++)
            {
                var dv = j < results.Count ? results[j] : null;
                // A repeated NodeId keeps the last value read for it.
                if (dv is not null) map[slice[j]] = dv;
            }
        }
        return map;
    }

    /// <summary>
    /// Each queue entry becomes a two-element JSON array of NodeId string and depth. The whole
    /// array is UTF-8 encoded, then base64 encoded.
    /// </summary>
    private static string EncodeQueue(Queue<(NodeId, int)> q)
    {
        var arr = q.Select(t => new object[] { t.Item1.ToString(), t.Item2 }).ToArray();
        var json = JsonSerializer.Serialize(arr);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Reverses EncodeQueue, keeping entry order so the breadth-first walk resumes unchanged. A
    /// malformed token throws from base64 or JSON parsing.
    /// </summary>
    private static Queue<(NodeId, int)> DecodeQueue(string token)
    {
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(token));
        var arr = JsonSerializer.Deserialize<JsonElement[][]>(json, Galvotra.Json.Options);
        var q = new Queue<(NodeId, int)>();
        foreach (var pair in arr!)
        {
            var nodeIdStr = pair[0].GetString()!;
            var depth = pair[1].GetInt32();
            q.Enqueue((NodeId.Parse(nodeIdStr), depth));
        }
        return q;
    }
}

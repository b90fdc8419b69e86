/*
 * Bridges JSON plugin requests to an IDeviceAdapter. OnMessage dispatches each operation name to a
 * handler that reads, writes, subscribes, stores mappings, reports status or browses tags, and
 * device NodeUpdated events flow back out as tag update messages. Read, write and subscribe first
 * pass logical ids through the mapping table, which HandleMapping fills and never clears. Unmapped
 * ids are used as the address itself, so mappings affect only requests sent after them.
 */
using Galvotra.Opc.Ua.Client.Infrastructure;
using System.Linq;
using System.Text.Json;

namespace Galvotra.Opc.Ua.Client;

internal class OpcUaClientPlugin : Galvotra.PluginBase
{
    readonly IDeviceAdapter device;
    readonly OpcUaClientSettings settings;

    // logical node id -> backend mapping
    readonly Dictionary<string, UaMapDef> map =  new(StringComparer.OrdinalIgnoreCase);

    // optional node inventory/cache
    readonly Dictionary<string, UaNodeDef> definitions = new(StringComparer.OrdinalIgnoreCase);

    public OpcUaClientPlugin(OpcUaClientSettings settings,
        IDeviceAdapter device)
        : base("Galvotra.Opc.Ua.Client")
    {
        this.settings = settings;
        this.device = device;

        // Subscribed before Run, so adapter updates are forwarded on whatever thread raises the
        // event, which is the worker thread for the in-memory adapter.
        device.NodeUpdated += Device_NodeUpdated;
    }

    private void Device_NodeUpdated(object? sender, NodeUpdatedEventArgs e)
    {
        var update = new TagUpdateMessage(e.NodeId, e.Value, e.Quality);
        // The first argument is null, since no request triggered the update.
        Send(null, update);
    }

    protected override async Task<PluginMessage> OnMessage(string? requestId, string? op, JsonElement request, CancellationToken ct)
    {
        try
        {
            // Op names match case-sensitively, and an unknown or null op yields InvalidOp; only
            // JsonException is turned into an error reply here.
            return op switch
            {
                "ReadTag" => await HandleValueRead(As<ReadTagRequest>(request), ct),
                "WriteTag" => await HandleValueWrite(As<WriteTagRequest>(request), ct),
                "Subscription" => HandleSubscription(As<SubscriptionRequest>(request), requestId!, ct),
                "Mapping" => HandleMapping(As<MappingRequest>(request)),
                "Status" => HandleStatus(),
                "ListTags" => await HandleListTags(As<ListTagsRequest>(request), ct),
                _ => PluginErrorMessage.InvalidOp(op!)
            };
        }
        catch (System.Text.Json.JsonException ex)
        {
            return PluginErrorMessage.FromException("Invalid JSON", ex);
        }
    }

    string ResolveTargetAddress(string logicalNodeId)
    {
        // A mapping with a blank Address is ignored, so the logical id is used as the device
        // address.
        if (map.TryGetValue(logicalNodeId, out var m) && !string.IsNullOrWhiteSpace(m.Address))
            return m.Address!;
        return logicalNodeId; // fallback: direct address
    }

    PluginMessage HandleStatus()
    {
        return new PluginOkMessage(
            StatusMessage: $"endpoint {settings.EndpointUrl}: {definitions.Count} nodes, {map.Count} mapped");
    }
    async Task<PluginMessage> HandleValueWrite(WriteTagRequest r, CancellationToken ct)
    {
        await device.WriteAsync(ResolveTargetAddress(r.NodeId ?? string.Empty), r.Value, ct);
        return new PluginOkMessage(null);
    }

    async Task<PluginMessage> HandleValueRead(ReadTagRequest r, CancellationToken ct)
    {
        var raw = r.NodeId ?? string.Empty;
        // For example, "a, A ,,b" becomes ["a", "b"]: empty pieces drop, whitespace is trimmed,
        // and case-only duplicates keep the first spelling.
        var nodeIds = raw
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (nodeIds.Length == 0)
            return new PluginErrorMessage("ReadTag: empty NodeId");

        // Single node -> backward compatible response
        if (nodeIds.Length == 1)
        {
            var nodeId = nodeIds[0];
            var value = await device.ReadAsync(ResolveTargetAddress(nodeId), ct);
            return new ReadTagResponse(nodeId, value);
        }

        // Multiple nodes -> return a dictionary Dictionary<nodeId, value>
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // At most eight reads run at once; completions may overlap, so writes to the result
        // dictionary are locked.
        using var sem = new SemaphoreSlim(8);

        var tasks = nodeIds.Select(async id =>
        {
            // Waiting sits outside the try, so a cancellation here releases no slot it never took,
            // and it surfaces through WhenAll rather than as a per-node error.
            await sem.WaitAsync(ct);
            try
            {
                var v = await device.ReadAsync(ResolveTargetAddress(id), ct);
                lock (result) result[id] = v;
            }
            catch (Exception ex)
            {
                // A failed read is stored as an { error } object under its id, so one bad node
                // doesn't fail the batch.
                lock (result) result[id] = new { error = ex.Message };
            }
            finally
            {
                sem.Release();
            }
        }).ToArray();

        await Task.WhenAll(tasks);

        // Echoes the raw request string, not the cleaned id list.
        return new ReadTagResponse(raw, result);
    }

    PluginMessage HandleSubscription(SubscriptionRequest request, string requestId, CancellationToken ct)
    {
        var nodeIds = request.NodeIds ?? Array.Empty<string>();
        if (nodeIds.Any(string.IsNullOrWhiteSpace))
        {
            return new PluginErrorMessage($"empty nodes are not allowed");
        }

        // Select is lazy, so ids are resolved while the adapter enumerates them; with the
        // in-memory adapter that happens inside its locks.
        IEnumerable<string> targetIds = nodeIds.Select(ResolveTargetAddress);
        device.Subscribe(targetIds);
        return new PluginOkMessage(null);
    }

    async Task<PluginMessage> HandleListTags(ListTagsRequest request, CancellationToken ct)
    {
        // The cast and the size checks come before the try, so their exceptions leave OnMessage
        // instead of becoming error replies.
        var browsing = (ISdkBrowsing)device;

        if (request.PageSize < 0) throw new ArgumentOutOfRangeException(nameof(request), "Page size must be non-negative");
        if (request.ReadBatchSize < 0) throw new ArgumentOutOfRangeException(nameof(request), "Batch size must be non-negative");

        // treat empty continuation token as no token (start of paging)
        string? continuation = string.IsNullOrWhiteSpace(request.ContinuationToken) ? null : request.ContinuationToken;

        // Default server root is Objects (i=85) unless client supplied a start node
        var startNodeId = string.IsNullOrWhiteSpace(request.StartNodeId) ? "i=85" : request.StartNodeId;

        // Sensible defaults: if the client didn't specify a page size, use a safe default (200).
        var pageSize = request.PageSize > 0 ? request.PageSize : 200;

        // convert filters, options and defaults
        var namespaceFilter = (request.NamespaceFilter is { Length: > 0 } ? request.NamespaceFilter : Array.Empty<int>());
        var batchSize = request.ReadBatchSize > 0 ? request.ReadBatchSize : 100; // default read batch size (Datavalue refresh)
        var maxDepth = request.MaxDepth;

        // A zero or negative limit turns reference collection off.
        var includeReferences = request.ReferencesLimit > 0;
        var referencesMode = string.IsNullOrWhiteSpace(request.ReferencesMode) ? "parent" : request.ReferencesMode!;

        try
        {
            if (request.FetchAll)
            {
                var all = await browsing.ListTagsAsync(
                    startNodeId,
                    request.IncludeValues,
                    maxDepth,
                    namespaceFilter,
                    batchSize,
                    includeReferences,
                    referencesMode,
                    request.ReferencesLimit,
                    ct);

                // Unpaged: there is no continuation token, and the item count takes the place the
                // paged reply gives to the page size.
                return new ListTagsResponse(all, null, all.Count);
            }
            else
            {
                var (tags, next) = await browsing.ListTagsAsync(
                    startNodeId,
                    request.IncludeValues,
                    pageSize,
                    continuation,
                    maxDepth,
                    namespaceFilter,
                    batchSize,
                    includeReferences,
                    referencesMode,
                    request.ReferencesLimit,
                    ct);

                return new ListTagsResponse(tags, next, pageSize);
            }
        }
        catch (Exception ex)
        {
            return PluginErrorMessage.FromException(ex);
        }
    }

    private PluginMessage HandleMapping(MappingRequest request)
    {
        // Rejects a null or empty map; otherwise entries overwrite earlier ones by node id,
        // ignoring case, so a later duplicate in one request wins.
        if (request.Map?.Any() != true)
        {
            return new PluginErrorMessage("Invalid mapping");
        }

        foreach (var m in request.Map)
            this.map[m.NodeId] = m;

        return new PluginOkMessage(null);
    }

    /// <summary>
    /// Malformed JSON throws JsonException here, which OnMessage turns into an error reply.
    /// </summary>
    internal static T As<T>(JsonElement json)
        => JsonSerializer.Deserialize<T>(json, JsonOptions)!;
}

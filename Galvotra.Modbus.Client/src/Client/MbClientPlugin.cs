/*
 * Bridges plugin messages to a device adapter. OnMessage dispatches by operation name to handlers
 * that read, write or subscribe through the adapter, and change events from the device are pushed
 * back out as tag update messages. The local subscription set is bookkeeping used only for the
 * status count.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Galvotra.Modbus;
using Galvotra.Modbus.Client.Infrastructure;
using Galvotra.Modbus.Protocol;

namespace Galvotra.Modbus.Client;
internal class MbClientPlugin : PluginBase
{
    readonly IDeviceAdapter device;
    readonly MbClientSettings settings;
    readonly HashSet<MbAddr> subscriptions = [];

    public MbClientPlugin(MbClientSettings settings, IDeviceAdapter device)
        : base("Galvotra.Modbus.Client")
    {
        this.settings = settings;
        this.device = device;
        // Every NodeUpdated event is forwarded from construction on, with no check against the
        // local subscription set.
        this.device.NodeUpdated += Device_NodeUpdated;
    }
    private void Device_NodeUpdated(object? sender, NodeUpdatedEventArgs e)
    {
        Send(new TagUpdateMessage(e.Addr.OrigNodeId, e.Value, e.Quality));
    }

    protected override async Task<PluginMessage> OnMessage(string? requestId, string op, JsonElement request, CancellationToken ct)
    {
        try
        {
            return op switch {
                "ReadTag" => await HandleValueRead(Deserialize<ReadTagRequest>(request), ct),
                "WriteTag" => await HandleValueWrite(Deserialize<WriteTagRequest>(request), ct),
                "Subscription" => HandleSubscription(Deserialize<SubscriptionRequest>(request), requestId, ct),
                "Status" => HandleStatus(),
                _ => PluginErrorMessage.InvalidOp(op),
            };
        }
        catch (JsonException ex)
        {
            // Only JSON errors become an error reply here, and other exceptions from the handlers
            // leave OnMessage.
            return PluginErrorMessage.FromException("Invalid JSON", ex);
        }
    }

    PluginMessage HandleSubscription(SubscriptionRequest request, string? requestId, CancellationToken ct)
    {
        // A null list subscribes to nothing. The local set is replaced, not merged, with the
        // parsed addresses of the latest request.
        var nodeIds = request.NodeIds ?? [];
        device.Subscribe(nodeIds);
        subscriptions.Clear();
        subscriptions.UnionWith(nodeIds.Select(MbAddr.Parse));
        return new PluginOkMessage();
    }    

    /// <summary>
    /// The reported count is the size of the last subscription set.
    /// </summary>
    PluginMessage HandleStatus() => new PluginOkMessage($"endpoint {settings.EndpointUrl}: {subscriptions.Count} nodes");
    async Task<PluginMessage> HandleValueWrite(WriteTagRequest request, CancellationToken ct)
    {
        await device.WriteAsync(request.NodeId ?? string.Empty, request.Value!, ct);
        return new PluginOkMessage();
    }
    async Task<PluginMessage> HandleValueRead(ReadTagRequest request, CancellationToken ct)
    {
        // NodeId may hold several comma-separated ids, which are trimmed and deduplicated ignoring
        // case, so "a, A ,b" gives ["a", "b"].
        var nodeIds = (request.NodeId ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        if (nodeIds.Length == 0)
            return new PluginErrorMessage("ReadTag: empty NodeId");

        // A single id returns the bare value and lets any read exception propagate, while several
        // ids return a dictionary keyed by id.
        if (nodeIds.Length == 1)
            return new ReadTagResponse(await device.ReadAsync(nodeIds[0], ct));

        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        using SemaphoreSlim sem = new(8);
        await Task.WhenAll(nodeIds.Select(async tagId =>
        {
            await sem.WaitAsync(ct);
            try
            {
                var value = await device.ReadAsync(tagId, ct);
                lock (result) result[tagId] = value;
            }
            catch (Exception ex)
            {
                // A failing id gets an Error entry holding the exception message, so one failure
                // doesn't fail the whole batch.
                lock (result) result[tagId] = new { Error = ex.Message };
            }
            finally { sem.Release(); }
        }));
        return new ReadTagResponse(result);
        
    }

    /// <summary>
    /// The null-forgiving operator hides a null result, such as the one a JSON null request body
    /// gives.
    /// </summary>
    internal static T Deserialize<T>(JsonElement json) => JsonSerializer.Deserialize<T>(json, PluginBase.JsonOptions)!;
}

using System.Text.Json;
using Galvotra.Servers;
using Opc.Ua;
using Opc.Ua.Server;

namespace Galvotra.Opc.Ua.Server;

/// <summary>
/// Publishes the hub's exported unit channels as OPC UA nodes at the URI it is given. Subscription names the
/// channel map's DeviceAddr strings ("uid=..;unitChannel=..;ns=2;s=BASE" or "...;i=100"): each becomes an
/// object BASE with the variables Value (any type), LastUpdate (UInt32) and Flags (UInt16) at the node ids
/// OpcUaServerDriver writes; WriteTag then sets their values.
/// </summary>
internal sealed class OpcUaServerPlugin(Uri uri) : PluginBase("Galvotra.Opc.Ua.Server")
{
    readonly LoopbackServer server = uri.Scheme == "opc.tcp" ? new(uri) : throw new UriFormatException($"unknown OPC UA scheme {uri.Scheme}");

    protected override Task<PluginMessage> OnMessage(string? requestId, string op, JsonElement request, CancellationToken ct)
        => Task.FromResult(op switch
        {
            "Subscription" => HandleSubscription(request.Deserialize<SubscriptionRequest>(JsonOptions)!),
            "WriteTag" => HandleWrite(request.Deserialize<WriteTagRequest>(JsonOptions)!),
            "Status" => new PluginOkMessage($"serving {uri}"),
            _ => PluginErrorMessage.InvalidOp(op),
        });

    PluginMessage HandleSubscription(SubscriptionRequest request)
    {
        foreach (var deviceAddr in request.NodeIds ?? [])
        {
            if (!ServerMapAddr.TryParse(deviceAddr, out var addr, out var error)
                || !OpcUaServerDriver.TryBuildUaNodeIds(addr.TargetKv, out var value, out var lastUpdate, out var flags, out error))
            {
                Console.Error.WriteLine($"Bad DeviceAddr '{deviceAddr}': {error}");
                continue;
            }
            var ns = ushort.Parse(addr.TargetKv["ns"]);
            var folder = new NodeId(ns, addr.TargetKv.TryGetValue("s", out var s) && !string.IsNullOrWhiteSpace(s) ? s : addr.TargetKv["i"]);
            server.AddNode(folder, folder.Identifier.ToString()!, NodeClass.Object);
            server.AddNode(NodeId.Parse(value), "Value", NodeClass.Variable, BuiltInType.Variant, folder);
            server.AddNode(NodeId.Parse(lastUpdate), "LastUpdate", NodeClass.Variable, BuiltInType.UInt32, folder);
            server.AddNode(NodeId.Parse(flags), "Flags", NodeClass.Variable, BuiltInType.UInt16, folder);
        }
        return new PluginOkMessage();
    }

    PluginMessage HandleWrite(WriteTagRequest request)
    {
        var value = request.Value is JsonElement json ? json.ValueKind switch
        {
            JsonValueKind.Number => json.GetDouble(),
            JsonValueKind.True or JsonValueKind.False => json.GetBoolean(),
            JsonValueKind.Null => null,
            _ => json.ToString(),
        } : request.Value;
        var status = server.Write(NodeId.Parse(request.NodeId), value);
        return StatusCode.IsBad(status) ? new PluginErrorMessage($"{request.NodeId}: OPC UA status 0x{status.Code:X8}") : new PluginOkMessage();
    }
}

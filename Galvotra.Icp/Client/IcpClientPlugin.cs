using System.Globalization;
using System.Text.Json;
using Galvotra.Tags;

namespace Galvotra.Icp.Client;

/// <summary>
/// Reads and writes the channels of I-7000 modules by ICP node id (see <see cref="IcpNodeAddrParser"/>).
/// Subscribed nodes are polled every half second and pushed as TagUpdate when they change.
/// </summary>
internal sealed class IcpClientPlugin : PluginBase
{
    readonly Uri uri;
    readonly DconPort port;
    (string NodeId, IcpNodeAddr Addr)[] subscribed = [];

    public IcpClientPlugin(Uri uri, DconPort port) : base("Galvotra.Icp.Client")
    {
        this.uri = uri;
        this.port = port;
        _ = Poll();
    }

    protected override async Task<PluginMessage> OnMessage(string? requestId, string op, JsonElement request, CancellationToken ct)
    {
        if (!Enum.TryParse<IcpClientOpKind>(op, out var kind))
            return PluginErrorMessage.InvalidOp(op);
        switch (kind)
        {
            case IcpClientOpKind.ReadTag:
                return await HandleRead(request.Deserialize<ReadTagRequest>(JsonOptions)!, ct);
            case IcpClientOpKind.WriteTag:
                var write = request.Deserialize<WriteTagRequest>(JsonOptions)!;
                await Write(IcpNodeAddrParser.Parse(write.NodeId), (JsonElement)write.Value!, ct);
                return new PluginOkMessage();
            case IcpClientOpKind.Subscription:
                // Every id is parsed first, so a bad one fails the request and keeps the old set.
                subscribed = [.. request.Deserialize<SubscriptionRequest>(JsonOptions)!.NodeIds.Select(x => (x, IcpNodeAddrParser.Parse(x)))];
                return new PluginOkMessage();
            case IcpClientOpKind.Status:
                return new PluginOkMessage($"{uri}: {subscribed.Length} nodes");
            default:
                // TagUpdate is only ever pushed.
                return PluginErrorMessage.InvalidOp(op);
        }
    }

    /// <summary>One id answers its bare value; a comma list answers id → value, or {"error": text} for a failed id.</summary>
    async Task<PluginMessage> HandleRead(ReadTagRequest request, CancellationToken ct)
    {
        var nodeIds = request.NodeId.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (nodeIds.Length == 1)
            return new ReadTagResponse(await Read(IcpNodeAddrParser.Parse(nodeIds[0]), ct));
        var result = new Dictionary<string, object?>();
        foreach (var nodeId in nodeIds)
        {
            try
            {
                result[nodeId] = await Read(IcpNodeAddrParser.Parse(nodeId), ct);
            }
            catch (Exception ex)
            {
                result[nodeId] = new { Error = ex.Message };
            }
        }
        return new ReadTagResponse(result);
    }

    /// <summary>
    /// Analog inputs: "#AAN" → ">+05.123"; analog outputs: "$AA6N" → "!AA+05.000"; digital points: bit N of "@AA" → ">HHHH".
    /// </summary>
    async Task<object> Read(IcpNodeAddr a, CancellationToken ct)
    {
        var aa = a.AdrDev.ToString("X2");
        return a.Kind switch
        {
            IcpPointKind.Ai => double.Parse((await port.Query($"#{aa}{a.Channel:X}", ct))[1..], CultureInfo.InvariantCulture),
            IcpPointKind.Ao => double.Parse((await port.Query($"${aa}6{a.Channel:X}", ct))[3..], CultureInfo.InvariantCulture),
            _ => (int.Parse((await port.Query($"@{aa}", ct))[1..], NumberStyles.HexNumber) >> a.Channel & 1) != 0,
        };
    }

    /// <summary>Analog outputs: "#AAN+05.000"; digital outputs: "#AA1N0D" with D 0 or 1.</summary>
    Task Write(IcpNodeAddr a, JsonElement value, CancellationToken ct)
    {
        var aa = a.AdrDev.ToString("X2");
        return a.Kind switch
        {
            IcpPointKind.Ao => port.Query($"#{aa}{a.Channel:X}{value.GetDouble().ToString("+00.000;-00.000", CultureInfo.InvariantCulture)}", ct),
            IcpPointKind.Do => port.Query($"#{aa}1{a.Channel:X}0{(value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.Number && value.GetDouble() != 0 ? 1 : 0)}", ct),
            _ => throw new InvalidOperationException($"{a.Kind} channels are read-only"),
        };
    }

    async Task Poll()
    {
        (string, IcpNodeAddr)[] polled = [];
        Dictionary<string, string> last = [];
        while (true)
        {
            await Task.Delay(500);
            // A new subscription reports all its nodes again.
            if (!ReferenceEquals(polled, subscribed))
                (polled, last) = (subscribed, []);
            foreach (var (nodeId, addr) in polled)
            {
                object? value = null;
                string? error = null;
                try
                {
                    value = await Read(addr, default);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                var text = $"{value}{error}";
                if (last.TryGetValue(nodeId, out var before) && before == text)
                    continue;
                last[nodeId] = text;
                if (error is not null)
                    Console.Error.WriteLine($"reading {nodeId} failed: {error}");
                Send(new TagUpdateMessage(nodeId, value, error is null ? TagQuality.Good : TagQuality.Bad));
            }
        }
    }
}

// Stand-in for the OPC UA SDK (see Core.cs): in place of the SDK's server stack (StandardServer and its node
// managers), a small server holding an address space under the Objects folder, served over the loopback
// exchange of Wire.cs at the opc.tcp host:port.
using System.Net;
using System.Net.Sockets;

namespace Opc.Ua.Server;

public sealed class LoopbackServer
{
    sealed class Node(NodeId id, string name, NodeClass nodeClass, BuiltInType dataType, Node? parent)
    {
        public readonly NodeId Id = id;
        public readonly string Name = name;
        public readonly NodeClass Class = nodeClass;
        public readonly BuiltInType DataType = dataType;
        public readonly Node? Parent = parent;
        public readonly List<Node> Children = [];
        public DataValue Value = new() { StatusCode = StatusCodes.BadWaitingForInitialData, SourceTimestamp = DateTime.MinValue };
    }

    sealed class Connection(Stream stream)
    {
        public HashSet<NodeId> Monitored = [];

        public void Send(WireMessage message)
        {
            try
            {
                lock (this)
                    stream.Write(Wire.Line(message));
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // The client went away; its connection ends in Serve.
            }
        }
    }

    readonly TcpListener listener;
    readonly Dictionary<NodeId, Node> nodes = [];
    readonly List<Connection> connections = [];

    /// <summary>Listens at once on the URL's host and port (4840 if none); a taken port throws SocketException.</summary>
    public LoopbackServer(Uri endpointUrl)
    {
        var host = IPAddress.TryParse(endpointUrl.Host, out var ip) ? ip : Dns.GetHostAddresses(endpointUrl.Host)[0];
        listener = new TcpListener(host, endpointUrl.Port > 0 ? endpointUrl.Port : 4840);
        listener.Start();
        nodes[ObjectIds.ObjectsFolder] = new(ObjectIds.ObjectsFolder, "Objects", NodeClass.Object, BuiltInType.Null, null);
        _ = Accept();
    }

    /// <summary>Adds a node below parent (the Objects folder by default) unless it exists; a variable starts without a value.</summary>
    public void AddNode(NodeId id, string browseName, NodeClass nodeClass, BuiltInType dataType = BuiltInType.Null, NodeId? parent = null)
    {
        lock (nodes)
        {
            if (nodes.ContainsKey(id))
                return;
            var p = nodes[parent ?? ObjectIds.ObjectsFolder];
            p.Children.Add(nodes[id] = new Node(id, browseName, nodeClass, dataType, p));
        }
    }

    /// <summary>Sets a variable's value, converted to its data type, and tells the clients that monitor it.</summary>
    public StatusCode Write(NodeId id, object? value)
    {
        lock (nodes)
            return Set(id, new Variant(nodes.TryGetValue(id, out var n) ? TypeInfo.Cast(value, n.DataType) : value));
    }

    StatusCode Set(NodeId id, Variant value)
    {
        if (!nodes.TryGetValue(id, out var n))
            return StatusCodes.BadNodeIdUnknown;
        if (n.Class != NodeClass.Variable)
            return StatusCodes.BadNotWritable;
        if (n.DataType != BuiltInType.Variant && value.Type != n.DataType)
            return StatusCodes.BadTypeMismatch;
        n.Value = new DataValue(value) { SourceTimestamp = DateTime.UtcNow };
        foreach (var c in connections.Where(c => c.Monitored.Contains(id)))
            c.Send(new WireMessage(0, Node: id.ToString(), Values: [WireValue.From(n.Value)]));
        return StatusCodes.Good;
    }

    /// <summary>
    /// Every variable reports access level 3 (CurrentRead and CurrentWrite) whatever it holds, and
    /// an object answers BadAttributeIdInvalid for every attribute, where an SDK server also serves
    /// BrowseName, DisplayName and the other attributes of every node.
    /// </summary>
    DataValue Read(NodeId id, uint attribute)
        => !nodes.TryGetValue(id, out var n) ? new() { StatusCode = StatusCodes.BadNodeIdUnknown }
         : n.Class != NodeClass.Variable ? new() { StatusCode = StatusCodes.BadAttributeIdInvalid }
         : attribute switch
         {
             Attributes.Value => n.Value,
             Attributes.DataType => new(new Variant(new NodeId((uint)n.DataType))),
             Attributes.AccessLevel => new(new Variant((byte)3)),
             _ => new() { StatusCode = StatusCodes.BadAttributeIdInvalid },
         };

    /// <summary>
    /// The request's reference type and IncludeSubtypes are not applied, unlike the SDK's browse;
    /// each child is reported over Organizes when the child is an object and HasComponent when it
    /// is a variable, and an inverse browse gives only the parent.
    /// </summary>
    WireRef[] Browse(NodeId id, BrowseDirection direction, uint nodeClassMask)
    {
        if (!nodes.TryGetValue(id, out var n))
            return [];
        var targets = direction == BrowseDirection.Forward ? n.Children : n.Parent is { } p ? [p] : [];
        return [.. targets.Where(t => nodeClassMask == 0 || ((uint)t.Class & nodeClassMask) != 0).Select(t => new WireRef(t.Id.ToString(), t.Name, t.Class,
            ((direction == BrowseDirection.Forward ? t : n).Class == NodeClass.Object ? ReferenceTypeIds.Organizes : ReferenceTypeIds.HasComponent).ToString()))];
    }

    WireMessage Answer(Connection c, WireMessage m)
    {
        lock (nodes)
            switch (m.Op)
            {
                case "read":
                    return new(m.Id, Values: [.. m.Nodes!.Select((n, i) => WireValue.From(Read(NodeId.Parse(n), m.Attrs![i])))]);
                case "write":
                    return new(m.Id, Codes: [.. m.Nodes!.Select((n, i) => m.Attrs![i] != Attributes.Value ? StatusCodes.BadNotWritable
                        : Set(NodeId.Parse(n), m.Values![i].ToDataValue().WrappedValue).Code)]);
                case "browse":
                    return new(m.Id, Refs: Browse(NodeId.Parse(m.Node!), m.Dir, m.Mask));
                case "monitor":
                    // A newly monitored node reports its current value at once.
                    var old = c.Monitored;
                    c.Monitored = [.. m.Nodes!.Select(NodeId.Parse)];
                    foreach (var id in c.Monitored.Except(old).Where(nodes.ContainsKey))
                        c.Send(new WireMessage(0, Node: id.ToString(), Values: [WireValue.From(Read(id, Attributes.Value))]));
                    return new(m.Id);
                default:
                    return new(m.Id, Codes: [StatusCodes.BadNotSupported]);
            }
    }

    async Task Accept()
    {
        while (true)
            _ = Serve(await listener.AcceptTcpClientAsync());
    }

    async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var c = new Connection(stream);
        lock (nodes)
            connections.Add(c);
        try
        {
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync() is { } line)
                c.Send(Answer(c, Wire.Parse(line)));
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or FormatException or ServiceResultException)
        {
            // The client went away or sent something else than the exchange.
        }
        finally
        {
            lock (nodes)
                connections.Remove(c);
        }
    }
}

// Stand-in for the OPC UA SDK (see Core.cs): the client session over the loopback exchange of Wire.cs, and the
// application instance of Opc.Ua.Configuration.
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Opc.Ua.Configuration
{
    public class ApplicationInstance(ApplicationConfiguration applicationConfiguration)
    {
        public string ApplicationName { get; set; }
        public ApplicationConfiguration ApplicationConfiguration { get; } = applicationConfiguration;

        /// <summary>No certificates are used here, so there is always a valid one.</summary>
        public ValueTask<bool> CheckApplicationInstanceCertificatesAsync(bool silent, ushort? lifeTimeInMonths = null, CancellationToken ct = default)
            => ValueTask.FromResult(true);
    }
}

namespace Opc.Ua.Client
{
    public interface INodeCache
    {
        ValueTask<string?> GetDisplayTextAsync(ExpandedNodeId nodeId, CancellationToken ct = default);
    }

    public interface ISession : IDisposable
    {
        Subscription DefaultSubscription { get; set; }
        NamespaceTable NamespaceUris { get; }
        INodeCache NodeCache { get; }
        bool AddSubscription(Subscription subscription);
        Task<StatusCode> CloseAsync(CancellationToken ct = default);
        Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken ct = default);
        Task<ReadResponse> ReadAsync(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, CancellationToken ct);
        Task<WriteResponse> WriteAsync(RequestHeader? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct);
        Task<BrowseResponse> BrowseAsync(RequestHeader? requestHeader, ViewDescription? view, uint requestedMaxReferencesPerNode, BrowseDescriptionCollection nodesToBrowse, CancellationToken ct);
    }

    public class DefaultSessionFactory
    {
        public static DefaultSessionFactory Instance { get; } = new();

        /// <summary>
        /// Opens a bare TCP connection to the host and port of the discovered endpoint and ignores
        /// every other argument. The SDK's factory also sets up the secure channel and creates and
        /// activates a session with the given identity, timeout and locales; none of that happens
        /// here.
        /// </summary>
        public async Task<ISession> CreateAsync(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
            string sessionName, uint sessionTimeout, IUserIdentity identity, IList<string> preferredLocales, CancellationToken ct = default)
        {
            var url = new Uri(endpoint.Description.EndpointUrl);
            var tcp = new TcpClient();
            await tcp.ConnectAsync(url.Host, url.Port > 0 ? url.Port : 4840, ct);
            return new Session(tcp, endpoint.Configuration.OperationTimeout);
        }
    }

    public delegate void MonitoredItemNotificationEventHandler(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e);
    public class MonitoredItemNotificationEventArgs : EventArgs;

    public class MonitoredItem
    {
        readonly Queue<DataValue> values = new();

        public MonitoredItem() { }
        /// <summary>
        /// Copies only the sampling interval. The SDK's copy constructor also takes over the
        /// template's other settings, such as attribute, monitoring mode, queue size and filter.
        /// </summary>
        public MonitoredItem(MonitoredItem template) => SamplingInterval = template.SamplingInterval;

        public NodeId StartNodeId { get; set; }
        public string DisplayName { get; set; }
        public int SamplingInterval { get; set; } = -1;
        public event MonitoredItemNotificationEventHandler? Notification;

        public IList<DataValue> DequeueValues()
        {
            lock (values)
            {
                var list = values.ToList();
                values.Clear();
                return list;
            }
        }

        internal void Notify(DataValue value)
        {
            lock (values)
                values.Enqueue(value);
            Notification?.Invoke(this, new MonitoredItemNotificationEventArgs());
        }
    }

    /// <summary>Item changes reach the server once the subscription is added to a session, created and its changes applied.</summary>
    public class Subscription
    {
        readonly List<MonitoredItem> items = [];

        public ISession? Session { get; internal set; }
        public int PublishingInterval { get; set; }
        public bool Created { get; private set; }
        public MonitoredItem DefaultItem { get; set; } = new();

        public IEnumerable<MonitoredItem> MonitoredItems
        {
            get { lock (items) return items.ToArray(); }
        }

        public void AddItems(IEnumerable<MonitoredItem> monitoredItems)
        {
            lock (items) items.AddRange(monitoredItems);
        }

        public void RemoveItems(IEnumerable<MonitoredItem> monitoredItems)
        {
            lock (items) items.RemoveAll(monitoredItems.ToHashSet().Contains);
        }

        public Task CreateAsync(CancellationToken ct = default)
        {
            Created = Session is not null;
            return ApplyChangesAsync(ct);
        }

        public Task ApplyChangesAsync(CancellationToken ct = default)
            => Created && Session is Session s ? s.MonitorAsync(ct) : Task.CompletedTask;

        /// <summary>The loopback server reports every change at once, so intervals change nothing.</summary>
        public Task ModifyItemsAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    public sealed class Session : ISession, INodeCache
    {
        readonly TcpClient tcp;
        readonly Stream stream;
        readonly int timeout;
        readonly ConcurrentDictionary<int, TaskCompletionSource<WireMessage>> pending = new();
        readonly List<Subscription> subscriptions = [];
        readonly ConcurrentDictionary<NodeId, string> names = new();
        int nextId;

        internal Session(TcpClient tcp, int operationTimeout)
        {
            this.tcp = tcp;
            stream = tcp.GetStream();
            timeout = operationTimeout > 0 ? operationTimeout : 120000;
            _ = ReadReplies();
        }

        public Subscription DefaultSubscription { get; set; } = new();
        public NamespaceTable NamespaceUris { get; } = new();
        public INodeCache NodeCache => this;

        public bool AddSubscription(Subscription subscription)
        {
            lock (subscriptions)
            {
                if (subscriptions.Contains(subscription))
                    return false;
                subscriptions.Add(subscription);
            }
            subscription.Session = this;
            return true;
        }

        async Task ReadReplies()
        {
            try
            {
                using var reader = new StreamReader(stream);
                while (await reader.ReadLineAsync() is { } line)
                {
                    var m = Wire.Parse(line);
                    if (m.Id != 0 && pending.TryRemove(m.Id, out var reply))
                        reply.SetResult(m);
                    else if (m.Id == 0 && NodeId.Parse(m.Node!) is var id && m.Values![0].ToDataValue() is var value)
                        foreach (var item in CreatedSubscriptions().SelectMany(s => s.MonitoredItems).Where(i => Equals(i.StartNodeId, id)))
                            item.Notify(value);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            foreach (var id in pending.Keys)
                if (pending.TryRemove(id, out var reply))
                    reply.SetException(new ServiceResultException(StatusCodes.BadNotConnected));
        }

        Subscription[] CreatedSubscriptions()
        {
            lock (subscriptions) return [.. subscriptions.Where(s => s.Created)];
        }

        async Task<WireMessage> Call(WireMessage request, CancellationToken ct)
        {
            var id = Interlocked.Increment(ref nextId);
            var reply = new TaskCompletionSource<WireMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = reply;
            try
            {
                lock (pending)
                    stream.Write(Wire.Line(request with { Id = id }));
                return await reply.Task.WaitAsync(TimeSpan.FromMilliseconds(timeout), ct);
            }
            finally
            {
                pending.TryRemove(id, out _);
            }
        }

        /// <summary>Sends the server the nodes of every created subscription.</summary>
        internal Task MonitorAsync(CancellationToken ct)
            => Call(new WireMessage(0, "monitor", Nodes: [.. CreatedSubscriptions().SelectMany(s => s.MonitoredItems).Select(i => i.StartNodeId.ToString()).Distinct()]), ct);

        public async Task<ReadResponse> ReadAsync(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, CancellationToken ct)
        {
            var reply = await Call(new WireMessage(0, "read", Nodes: [.. nodesToRead.Select(r => r.NodeId.ToString())], Attrs: [.. nodesToRead.Select(r => r.AttributeId)]), ct);
            var results = new DataValueCollection();
            foreach (var value in reply.Values!.Select(v => v.ToDataValue()))
            {
                if (timestampsToReturn is TimestampsToReturn.Neither or TimestampsToReturn.Server)
                    value.SourceTimestamp = DateTime.MinValue;
                results.Add(value);
            }
            return new ReadResponse { Results = results };
        }

        public async Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken ct = default)
        {
            var value = (await ReadAsync(null, 0, TimestampsToReturn.Both, [new ReadValueId { NodeId = nodeId, AttributeId = Attributes.Value }], ct)).Results[0];
            return StatusCode.IsBad(value.StatusCode) ? throw new ServiceResultException(value.StatusCode) : value;
        }

        public async Task<WriteResponse> WriteAsync(RequestHeader? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct)
        {
            var reply = await Call(new WireMessage(0, "write", Nodes: [.. nodesToWrite.Select(w => w.NodeId.ToString())],
                Attrs: [.. nodesToWrite.Select(w => w.AttributeId)], Values: [.. nodesToWrite.Select(w => WireValue.From(w.Value))]), ct);
            return new WriteResponse { Results = [.. reply.Codes!.Select(c => new StatusCode(c))] };
        }

        /// <summary>
        /// Ignores the view and requestedMaxReferencesPerNode and sends one request per node, so
        /// every result holds all references and no continuation point. The SDK's Browse service
        /// can cap references per node and return a continuation point for the rest.
        /// </summary>
        public async Task<BrowseResponse> BrowseAsync(RequestHeader? requestHeader, ViewDescription? view, uint requestedMaxReferencesPerNode, BrowseDescriptionCollection nodesToBrowse, CancellationToken ct)
        {
            var results = new BrowseResultCollection();
            foreach (var d in nodesToBrowse)
            {
                var reply = await Call(new WireMessage(0, "browse", Node: d.NodeId.ToString(), Dir: d.BrowseDirection, Mask: d.NodeClassMask), ct);
                results.Add(new BrowseResult
                {
                    References = [.. reply.Refs!.Select(r => new ReferenceDescription
                    {
                        NodeId = NodeId.Parse(r.Node), BrowseName = new(r.Name), DisplayName = new(r.Name), NodeClass = r.Class,
                        ReferenceTypeId = NodeId.Parse(r.ReferenceType), IsForward = d.BrowseDirection == BrowseDirection.Forward,
                    })],
                });
                foreach (var r in reply.Refs!)
                    names[NodeId.Parse(r.Node)] = r.Name;
            }
            return new BrowseResponse { Results = results };
        }

        /// <summary>Names of the standard nodes met in browsing (data types and reference types) and of the nodes named in this session's browse results.</summary>
        ValueTask<string?> INodeCache.GetDisplayTextAsync(ExpandedNodeId nodeId, CancellationToken ct)
            => ValueTask.FromResult(ExpandedNodeId.ToNodeId(nodeId, NamespaceUris) switch
            {
                { NamespaceIndex: 0, Identifier: 24u } => "BaseDataType",
                { NamespaceIndex: 0, Identifier: uint id and <= 25 } => ((BuiltInType)id).ToString(),
                var id when id == ReferenceTypeIds.Organizes => "Organizes",
                var id when id == ReferenceTypeIds.HasComponent => "HasComponent",
                var id => names.GetValueOrDefault(id),
            });

        /// <summary>
        /// Only drops the connection and reports Good; the SDK's CloseAsync first sends a
        /// CloseSession request to the server.
        /// </summary>
        public Task<StatusCode> CloseAsync(CancellationToken ct = default)
        {
            tcp.Close();
            return Task.FromResult<StatusCode>(StatusCodes.Good);
        }

        public void Dispose() => tcp.Dispose();
    }
}

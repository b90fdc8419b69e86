/*
 * Declares an async-disposable device connection contract: connect to a URI, read or write one
 * node by string id, subscribe to nodes and receive changes through NodeUpdated at a settable
 * interval.
 */
using System.Threading.Channels;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;


namespace Galvotra.Opc.Ua.Client.Infrastructure;

internal interface IDeviceAdapter : IAsyncDisposable
{
    Task ConnectAsync(Uri connectionUri, CancellationToken ct = default);
    Task<object?> ReadAsync(string nodeId, CancellationToken ct = default);
    Task WriteAsync(string nodeId, object value, CancellationToken ct = default);
    void Subscribe(IEnumerable<string> nodeIds);
    event EventHandler<NodeUpdatedEventArgs>? NodeUpdated;
    TimeSpan DesiredUpdateInterval { get; set; }
}

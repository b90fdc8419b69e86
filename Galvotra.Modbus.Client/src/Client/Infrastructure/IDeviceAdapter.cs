namespace Galvotra.Modbus.Client.Infrastructure;

/// <summary>One Modbus device, reached by node ids in <see cref="MbAddr"/> form.</summary>
internal interface IDeviceAdapter : IAsyncDisposable
{
    /// <summary>A subscribed node changed (or could not be read: Bad quality).</summary>
    event EventHandler<NodeUpdatedEventArgs>? NodeUpdated;

    Task ConnectAsync(Uri uri, CancellationToken ct = default);
    Task<object?> ReadAsync(string nodeId, CancellationToken ct = default);
    Task WriteAsync(string nodeId, object value, CancellationToken ct = default);

    /// <summary>Replaces the polled set of nodes.</summary>
    void Subscribe(IEnumerable<string> nodeIds);
}

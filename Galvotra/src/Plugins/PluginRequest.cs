using System.Text.Json;

namespace Galvotra;

/// <summary>
/// A request the hub sends to its plugin; the reply comes back with the same correlation id, or
/// the driver answers it with "ERROR" itself once expiresAt has passed.
/// </summary>
public class PluginRequest(string correlationId, string op, PluginMessage request, DateTimeOffset expiresAt)
    : DeviceRequest(expiresAt - GalvotraTime.UtcNow, 0)
{
    public string CorrelationId { get; } = correlationId;
    public string Op { get; } = op;
    public PluginMessage Request { get; } = request;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;

    /// <summary>The request as one line of JSON.</summary>
    public override byte[] Bytes => [.. JsonSerializer.SerializeToUtf8Bytes(new PluginFrame(CorrelationId, Op, Request), Json.Options), (byte)'\n'];
}

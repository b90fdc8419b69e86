/*
 * Serves single reads and writes on one Modbus device through GalvotraModbusMaster and polls a
 * subscribed set of nodes. ConnectAsync turns the URI into an OpenPayload, opens the master and
 * starts a background poll loop that shares the master with ReadAsync and WriteAsync. Subscribe
 * swaps the array of addresses the loop reads. After a round in which a read failed other than
 * with a Modbus exception, the loop disposes the master and reopens it with the saved payload.
 */
using System.Text.Json;
using System.Web;
using Modbus;
using Galvotra.Common.Opc.Model;
using Galvotra.Modbus.Protocol;
using Galvotra.Tags;

namespace Galvotra.Modbus.Client.Infrastructure;

/// <summary>
/// A device reached through <see cref="GalvotraModbusMaster"/>: mb.tcp://host[:502][?unitId=1],
/// mb.rtu+tcp://host[:502] (RTU frames over TCP) or mb.rtu:///dev/ttyS0?baud=9600&amp;parity=None&amp;dataBits=8&amp;stopBits=One.
/// Subscribed nodes are polled every <see cref="DesiredUpdateInterval"/> and reported when they change;
/// when the link fails they turn Bad and the connection is opened again.
/// </summary>
internal sealed class SdkDeviceAdapter : IDeviceAdapter
{
    readonly GalvotraModbusMaster master = new();
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Saved by ConnectAsync so the poll loop can reopen the same connection; null until then.
    /// </summary>
    OpenPayload? open;
    /// <summary>
    /// Replaced as a whole by Subscribe and never changed in place, so the poll loop detects a new
    /// subscription with ReferenceEquals.
    /// </summary>
    MbAddr[] subscribed = [];

    public TimeSpan DesiredUpdateInterval { get; set; } = TimeSpan.FromMilliseconds(500);

    public event EventHandler<NodeUpdatedEventArgs>? NodeUpdated;

    public async Task ConnectAsync(Uri uri, CancellationToken ct = default)
    {
        var q = HttpUtility.ParseQueryString(uri.Query);
        // A missing unitId, or one outside 0–255, falls back to unit 1.
        var unitId = byte.TryParse(q["unitId"], out var u) ? u : (byte)1;
        var tcp = new ConnectConfig(uri.Host, uri.Port > 0 ? uri.Port : 502);
        open = uri.Scheme switch
        {
            "mb.tcp" => new OpenPayload(Mode.tcp, unitId, null, null, null, tcp),
            "mb.rtu+tcp" => new OpenPayload(Mode.rtu_over_tcp, unitId, null, null, null, tcp),
            "mb.rtu" => new OpenPayload(Mode.rtu, unitId, null,
                new SerialConfig(uri.AbsolutePath, int.Parse(q["baud"] ?? "9600"), int.Parse(q["dataBits"] ?? "8"),
                    q["parity"] ?? "None", q["stopBits"] ?? "One", 1000, 1000), null, null),
            _ => throw new UriFormatException($"unknown Modbus scheme {uri.Scheme}"),
        };
        await master.OpenAsync(open, ct);
        // The poll task is not awaited; it runs until DisposeAsync cancels stop.
        _ = Poll(stop.Token);
    }

    public Task<object?> ReadAsync(string nodeId, CancellationToken ct = default) => Read(MbAddr.Parse(nodeId), ct);

    async Task<object?> Read(MbAddr a, CancellationToken ct)
    {
        RangeReadBool[] bits = [new(a.Address, a.Count)];
        RangeReadUShort[] words = [new(a.Address, a.Count)];
        // Both request arrays are built, but only the one for the node's area is passed;
        // InputRegister takes the default arm.
        var data = await master.ReadDataAsync(a.Area switch
        {
            MbArea.Coil => new ReadDataPayload(bits, null!, null!, null!),
            MbArea.DiscreteInput => new ReadDataPayload(null!, bits, null!, null!),
            MbArea.HoldingRegister => new ReadDataPayload(null!, null!, words, null!),
            _ => new ReadDataPayload(null!, null!, null!, words),
        }, ct);
        // The master answers with one list per area; only the one asked for is there.
        var values = JsonSerializer.SerializeToElement(data).EnumerateObject()
            .First(x => x.Value.ValueKind == JsonValueKind.Array).Value[0].GetProperty("values");
        // A single-bit node gives one bool and a longer one a bool array. Registers are decoded by
        // the node's type, so two words with type float become one float.
        if (a.Area is MbArea.Coil or MbArea.DiscreteInput)
            return a.Count == 1 ? values[0].GetBoolean() : values.Deserialize<bool[]>();
        return RegisterCodec.Decode(values.Deserialize<ushort[]>()!, a.Type, a.WordSwap);
    }

    public Task WriteAsync(string nodeId, object value, CancellationToken ct = default)
    {
        var a = MbAddr.Parse(nodeId);
        // A JsonElement is passed on as it is; any other value is first serialized to JSON so the
        // codec sees only one form.
        var v = value as JsonElement? ?? JsonSerializer.SerializeToElement(value);
        // Discrete inputs and input registers are read-only; the master refuses them.
        return master.WriteDataAsync(a.Area switch
        {
            MbArea.Coil => new WriteDataPayload([new(a.Address, RegisterCodec.EncodeBits(v))], null!, null!, null!),
            MbArea.HoldingRegister => new WriteDataPayload(null!, null!, [new(a.Address, RegisterCodec.Encode(v, a.Type, a.WordSwap))], null!),
            MbArea.DiscreteInput => new WriteDataPayload(null!, [], null!, null!),
            _ => new WriteDataPayload(null!, null!, null!, []),
        }, ct);
    }

    /// <summary>Subscribes the ids that parse; the bad ones then fail the request, each named in its error.</summary>
    public void Subscribe(IEnumerable<string> nodeIds)
    {
        List<string> errors = [];
        // Each id yields one address or none. The bad ids are left out, and the good ones are
        // still subscribed before the exception is thrown.
        subscribed = [.. nodeIds.SelectMany<string, MbAddr>(id =>
        {
            try { return [MbAddr.Parse(id)]; }
            catch (FormatException ex) { errors.Add(ex.Message); return []; }
        })];
        if (errors.Count > 0)
            throw new FormatException(string.Join("; ", errors));
    }

    async Task Poll(CancellationToken ct)
    {
        // polled and last are local to the loop. last maps each node id to the JSON of its last
        // value plus any error message, and a node is reported only when that text differs.
        MbAddr[] polled = [];
        Dictionary<string, string> last = [];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(DesiredUpdateInterval, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // A new subscription reports all its nodes again.
            if (!ReferenceEquals(polled, subscribed))
                (polled, last) = (subscribed, []);
            var linkLost = false;
            foreach (var a in polled)
            {
                object? value = null;
                Exception? error = null;
                try
                {
                    value = await Read(a, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    error = ex;
                    // A Modbus exception is the device's answer; anything else is the link.
                    linkLost |= ex is not SlaveException;
                }
                // A value of 3 with no error gives "3". A failure gives "null" followed by the
                // message, so a repeating error is reported only once.
                var text = JsonSerializer.Serialize(value) + error?.Message;
                if (last.TryGetValue(a.OrigNodeId, out var before) && before == text)
                    continue;
                last[a.OrigNodeId] = text;
                if (error is not null)
                    Console.Error.WriteLine($"reading {a.OrigNodeId} failed: {error.Message}");
                NodeUpdated?.Invoke(this, new NodeUpdatedEventArgs(a, error is null ? TagQuality.Good : TagQuality.Bad, value));
            }
            // Reconnecting waits until the whole round has been read, so a lost link costs one
            // reopen per round rather than one per node.
            if (linkLost)
            {
                try
                {
                    await master.DisposeAsync();
                    // A failed reopen is only logged; it is tried again after the next round whose
                    // reads fail on the link.
                    await master.OpenAsync(open!, ct);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"reconnecting failed: {ex.Message}");
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        await master.DisposeAsync();
    }
}

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Galvotra.Modbus.Protocol;
using Galvotra.Tags;

namespace Galvotra.Modbus.Server;

/// <summary>
/// A Modbus TCP slave holding the four tables (65536 entries each) for the hub. The hub writes and
/// reads them by node id (WriteTag/ReadTag, every area); outside masters read them and write coils
/// and holding registers (FC 1-6, 15, 16), and their writes to subscribed nodes go to the hub as
/// TagUpdate. Addresses count as in the client: 10001/30001/40001 (and 100001...) are the first
/// entry of their table, lower numbers are PDU addresses. The port is bound at construction, so a
/// taken port fails at once with a SocketException.
/// </summary>
internal sealed class MbServerPlugin : PluginBase
{
    readonly Uri listenUri;
    readonly TcpListener listener;
    readonly Lock tables = new();
    readonly bool[] coils = new bool[65536], discreteInputs = new bool[65536];
    readonly ushort[] holdingRegisters = new ushort[65536], inputRegisters = new ushort[65536];
    MbAddr[] subscribed = [];

    public MbServerPlugin(Uri listenUri) : base("Galvotra.Modbus.Server")
    {
        if (listenUri.Scheme != "mb.tcp")
            throw new UriFormatException($"unknown Modbus server scheme {listenUri.Scheme}");
        this.listenUri = listenUri;
        var host = IPAddress.TryParse(listenUri.Host, out var ip) ? ip : Dns.GetHostAddresses(listenUri.Host)[0];
        listener = new TcpListener(host, listenUri.Port > 0 ? listenUri.Port : 502);
        listener.Start();
        _ = Accept();
    }

    protected override Task<PluginMessage> OnMessage(string? requestId, string op, JsonElement request, CancellationToken ct)
        => Task.FromResult(op switch
        {
            "WriteTag" => HandleWrite(As<WriteTagRequest>(request)),
            "ReadTag" => new ReadTagResponse(Read(MbAddr.Parse(As<ReadTagRequest>(request).NodeId))),
            "Subscription" => HandleSubscription(As<SubscriptionRequest>(request)),
            "Status" => new PluginOkMessage($"listening on {listenUri}: {subscribed.Length} nodes"),
            _ => PluginErrorMessage.InvalidOp(op),
        });

    PluginMessage HandleWrite(WriteTagRequest request)
    {
        var a = MbAddr.Parse(request.NodeId);
        var v = request.Value as JsonElement? ?? JsonSerializer.SerializeToElement(request.Value);
        var i = Index(a);
        lock (tables)
        {
            if (a.Area is MbArea.Coil or MbArea.DiscreteInput)
                RegisterCodec.EncodeBits(v).CopyTo(a.Area == MbArea.Coil ? coils : discreteInputs, i);
            else
                RegisterCodec.Encode(v, a.Type, a.WordSwap).CopyTo(a.Area == MbArea.HoldingRegister ? holdingRegisters : inputRegisters, i);
        }
        return new PluginOkMessage();
    }

    /// <summary>Parses every id first, so a bad one fails the request and keeps the old set.</summary>
    PluginMessage HandleSubscription(SubscriptionRequest request)
    {
        subscribed = [.. (request.NodeIds ?? []).Select(MbAddr.Parse)];
        return new PluginOkMessage();
    }

    object Read(MbAddr a)
    {
        var i = Index(a);
        lock (tables)
            return a.Area switch
            {
                MbArea.Coil => a.Count == 1 ? coils[i] : (object)coils[i..(i + a.Count)],
                MbArea.DiscreteInput => a.Count == 1 ? discreteInputs[i] : (object)discreteInputs[i..(i + a.Count)],
                MbArea.HoldingRegister => RegisterCodec.Decode(holdingRegisters[i..(i + a.Count)], a.Type, a.WordSwap),
                _ => RegisterCodec.Decode(inputRegisters[i..(i + a.Count)], a.Type, a.WordSwap),
            };
    }

    static int Index(MbAddr a)
    {
        var (legacy5, legacy6) = a.Area switch
        {
            MbArea.DiscreteInput => (10_001u, 100_001u),
            MbArea.InputRegister => (30_001u, 300_001u),
            MbArea.HoldingRegister => (40_001u, 400_001u),
            _ => (0u, 0u),
        };
        if (legacy5 > 0 && a.Address >= legacy5 && a.Address < 100_000)
            return (ushort)(a.Address - legacy5);
        if (legacy6 > 0 && a.Address >= legacy6 && a.Address < 1_000_000)
            return (ushort)(a.Address - legacy6);
        return (ushort)a.Address;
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
        var header = new byte[7];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var pdu = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1];
                await stream.ReadExactlyAsync(pdu);
                var reply = Answer(pdu);
                BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)(reply.Length + 1));
                await stream.WriteAsync((byte[])[.. header, .. reply]);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OverflowException)
        {
            // The master went away (or sent no Modbus); only its connection ends.
        }
    }

    /// <summary>The reply PDU to a request PDU; exceptions 1 illegal function, 2 illegal address, 3 illegal value.</summary>
    byte[] Answer(byte[] pdu)
    {
        var fc = pdu[0];
        if (pdu.Length < 5 || fc is not (1 or 2 or 3 or 4 or 5 or 6 or 15 or 16))
            return [(byte)(fc | 0x80), 1];
        int start = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
        var n = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        int count = fc is 5 or 6 ? 1 : n;
        var max = fc switch { 1 or 2 => 2000, 3 or 4 => 125, 15 => 1968, 16 => 123, _ => 1 };
        if (count < 1 || count > max || fc == 5 && n is not (0 or 0xFF00)
            || fc is 15 or 16 && pdu.Length < 6 + (fc == 15 ? (count + 7) / 8 : count * 2))
            return [(byte)(fc | 0x80), 3];
        if (start + count > 65536)
            return [(byte)(fc | 0x80), 2];
        lock (tables)
        {
            switch (fc)
            {
                case 1 or 2:
                    var bits = fc == 1 ? coils : discreteInputs;
                    var packed = new byte[(count + 7) / 8];
                    for (var i = 0; i < count; i++)
                        if (bits[start + i])
                            packed[i / 8] |= (byte)(1 << (i % 8));
                    return [fc, (byte)packed.Length, .. packed];
                case 3 or 4:
                    var registers = fc == 3 ? holdingRegisters : inputRegisters;
                    var data = new byte[count * 2];
                    for (var i = 0; i < count; i++)
                        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2 * i), registers[start + i]);
                    return [fc, (byte)data.Length, .. data];
                case 5:
                    coils[start] = n == 0xFF00;
                    break;
                case 6:
                    holdingRegisters[start] = n;
                    break;
                case 15:
                    for (var i = 0; i < count; i++)
                        coils[start + i] = (pdu[6 + i / 8] >> (i % 8) & 1) != 0;
                    break;
                default:
                    for (var i = 0; i < count; i++)
                        holdingRegisters[start + i] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6 + 2 * i));
                    break;
            }
        }
        // Tell the hub about the subscribed nodes the outside master has just written.
        var area = fc is 5 or 15 ? MbArea.Coil : MbArea.HoldingRegister;
        foreach (var a in subscribed)
            if (a.Area == area && Index(a) < start + count && Index(a) + a.Count > start)
                Send(new TagUpdateMessage(a.OrigNodeId, Read(a), TagQuality.Good));
        // A write is answered with its function, address and value or count.
        return pdu[..5];
    }

    static T As<T>(JsonElement json) => json.Deserialize<T>(JsonOptions)!;
}

// Stands in for a VK vibration controller (device model 1, driven by Galvotra.Vk.VkDriver): a small TCP server on
// 127.0.0.1 in the VK wire format as Galvotra.Vk fixes it (24-byte CommandRequest in; 9-byte header, payload and
// 8 bytes 0x55 out). It answers profile read/write, RMS and spectrum/signal requests from its own state; the values
// change with every RMS poll. Like the controller, it drops the connection once it has taken a new profile.
// Start: Galvotra.VkDevice [port]   (default 1234)
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Galvotra.Vk;

namespace Galvotra.VkDevice;

public sealed class VkController : IDisposable
{
    private const int RmsHeaderSize = 84;

    private readonly TcpListener listener;
    private readonly CancellationTokenSource cts = new();
    private readonly Lock sync = new();
    private byte[] profileText;
    private int tick;

    public int Port { get; }
    public VkProfile Profile { get; private set; }
    /// <summary>Per channel, the last RMS record sent: main, overall, safety level, rms, direct, inverse, dc, frequency.</summary>
    public float[][] LastRms { get; private set; } = [];
    public float[] LastSamples { get; private set; } = [];
    /// <summary>The next RMS reply is cut short (a broken reply).</summary>
    public bool BreakNextRms { get; set; }
    /// <summary>Commands are read but not answered (a hung controller).</summary>
    public bool Silent { get; set; }

    public VkController(int port = 0)
    {
        Profile = new VkProfile(VkParameters.Default, Version: 2)
        {
            Channels =
            [
                new VkChannelProfile(1, UnitNo: 1, MountNo: 1, Direction: Direction.Vertical)
                    { DirectSpectrums = [new(1, 3200, 1600, 4)], EnvelopeSpectrums = [new(2, 1600, 800, 4, 500)] },
                new VkChannelProfile(2, UnitNo: 1, MountNo: 1, Direction: Direction.Horizontal)
                    { DirectSpectrums = [new(3, 3200, 1600, 4)] },
            ],
        };
        var text = new MemoryStream();
        Profile.Serialize(text, Profile.Version);
        profileText = text.ToArray();
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        try
        {
            while (true)
                _ = Serve(await listener.AcceptTcpClientAsync(cts.Token));
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var cmd = new byte[CommandRequest.Size];
        uint awaitedProfile = 0, awaitedCrc = 0, uploadId = 0;
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(cmd.AsMemory(0, 1), cts.Token);
                // The profile text follows the ConfigChange acknowledgement; an RMS poll (a command code byte) may come first.
                if (awaitedProfile > 0 && cmd[0] >= ' ')
                {
                    var text = new byte[2 + awaitedProfile];
                    BinaryPrimitives.WriteUInt16LittleEndian(text, (ushort)awaitedProfile);
                    text[2] = cmd[0];
                    await stream.ReadExactlyAsync(text.AsMemory(3), cts.Token);
                    awaitedProfile = 0;
                    if (TakeProfile(text, (ushort)awaitedCrc))
                        return;
                    await Reply(stream, CommandCode.ConfigChange, uploadId, [], CommandErrorCode.CannotWrite);
                    continue;
                }
                await stream.ReadExactlyAsync(cmd.AsMemory(1), cts.Token);
                var code = (CommandCode)cmd[0];
                var id = BinaryPrimitives.ReadUInt32LittleEndian(cmd.AsSpan(1));
                var channel = cmd[7];
                var f1 = BinaryPrimitives.ReadInt32LittleEndian(cmd.AsSpan(8));
                var f2 = BinaryPrimitives.ReadUInt32LittleEndian(cmd.AsSpan(12));
                var f3 = BinaryPrimitives.ReadUInt32LittleEndian(cmd.AsSpan(16));
                switch (code)
                {
                    case var _ when Silent:
                        break;
                    case CommandCode.Rms:
                        await Reply(stream, code, id, Rms());
                        break;
                    case CommandCode.ConfigRead:
                        byte[] text;
                        lock (sync)
                            text = profileText;
                        var payload = new byte[2 + text.Length];
                        BinaryPrimitives.WriteUInt16LittleEndian(payload, (ushort)text.Length);
                        text.CopyTo(payload, 2);
                        await Reply(stream, code, id, payload, crc: Crc16.Calc(text));
                        break;
                    case CommandCode.ConfigChange when f2 is > 0 and <= ushort.MaxValue:
                        (awaitedProfile, awaitedCrc, uploadId) = (f2, f3, id);
                        await Reply(stream, code, id, []);
                        break;
                    case CommandCode.Spectrum when FindSpectrum(channel, (int)f3) is not null:
                        await Reply(stream, code, id, Samples(channel, f2, k => 1 + MathF.Abs(MathF.Sin(k * 0.05f))));
                        break;
                    case CommandCode.Signal when channel < Profile.Channels.Length:
                        await Reply(stream, code, id, Samples(channel, f2, k => MathF.Sin(k * 0.2f + f1)));
                        break;
                    default:
                        await Reply(stream, code, id, [], CommandErrorCode.InvalidRequest);
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or EndOfStreamException or ObjectDisposedException) { }
    }

    private static async Task Reply(NetworkStream stream, CommandCode code, uint id, byte[] payload,
        CommandErrorCode error = CommandErrorCode.NoError, ushort crc = 0)
    {
        var reply = new byte[CommandResponse.HeaderSize + payload.Length + 8];
        reply[0] = (byte)code;
        BinaryPrimitives.WriteUInt32LittleEndian(reply.AsSpan(1), id);
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(5), (ushort)error);
        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(7), crc);
        payload.CopyTo(reply, CommandResponse.HeaderSize);
        reply.AsSpan(^8).Fill(0x55);
        await stream.WriteAsync(reply);
    }

    private bool TakeProfile(byte[] sizedText, ushort crc)
    {
        try
        {
            if (!VkProfile.TryParse(sizedText, crc, out var profile))
                return false;
            lock (sync)
                (Profile, profileText) = (profile, sizedText[2..]);
            return true;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or KeyNotFoundException or IndexOutOfRangeException)
        {
            return false;
        }
    }

    private DirectSpectrumProfile? FindSpectrum(int channel, int handle)
    {
        var channels = Profile.Channels;
        return channel >= channels.Length ? null
            : channels[channel].DirectSpectrums.Concat(channels[channel].EnvelopeSpectrums).FirstOrDefault(s => s.Handle == handle);
    }

    private byte[] Samples(int channel, uint count, Func<int, float> shape)
    {
        var phase = Interlocked.Increment(ref tick);
        var samples = new float[count];
        for (var k = 0; k < samples.Length; k++)
            samples[k] = (channel + 1) * shape(k + phase);
        LastSamples = samples;
        var bytes = new byte[count * 4];
        for (var k = 0; k < samples.Length; k++)
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(k * 4), samples[k]);
        return bytes;
    }

    private byte[] Rms()
    {
        var t = Interlocked.Increment(ref tick);
        var profile = Profile;
        var size = profile.Version >= 2 ? 32 : 16;
        var payload = new byte[RmsHeaderSize + profile.Channels.Length * size];
        BinaryPrimitives.WriteSingleLittleEndian(payload, 35 + MathF.Sin(t * 0.1f));
        var last = new float[profile.Channels.Length][];
        for (var i = 0; i < last.Length; i++)
        {
            var w = MathF.Sin(t * 0.3f + i);
            last[i] = [2 + i + w, 3 + i + w, 7.1f, 4 + i + w, 1 + w, 0.5f + w, 10 + i + w, 25 + t % 5];
            var record = payload.AsSpan(RmsHeaderSize + i * size, size);
            for (var k = 0; k < size / 4; k++)
                if (k == 7)
                    BinaryPrimitives.WriteInt32LittleEndian(record[28..], (int)last[i][7]);
                else
                    BinaryPrimitives.WriteSingleLittleEndian(record[(k * 4)..], last[i][k]);
        }
        LastRms = last;
        if (!BreakNextRms)
            return payload;
        BreakNextRms = false;
        return payload[..40];
    }

    public void Dispose()
    {
        cts.Cancel();
        listener.Stop();
    }
}

static class Program
{
    static async Task Main(string[] args)
    {
        using var device = new VkController(args.Length > 0 ? int.Parse(args[0]) : 1234);
        Console.WriteLine($"VK stand-in listening on 127.0.0.1:{device.Port}");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
    }
}

// Stands in for an ICP DAS I-7017 analog input module (8 channels, DCON protocol, device model 2, read by
// Galvotra.Icp.Client) behind a serial-to-Ethernet converter: a TCP server on 127.0.0.1. It answers the DCON
// analog-input read "#AAN" with ">+dd.ddd" (engineering units) for its address, "?AA" to any other command for
// it, and nothing to other addresses. A channel's value changes with every read.
// Start: Galvotra.IcpModule [port] [address]   (defaults 10001 and 1)
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Galvotra.IcpModule;

public sealed class I7017Module : IDisposable
{
    private readonly TcpListener listener;
    private readonly CancellationTokenSource cts = new();
    private int reads;

    public int Port { get; }
    public int Address { get; }
    /// <summary>The value each channel answered last.</summary>
    public double[] LastValues { get; } = new double[8];

    public I7017Module(int port = 0, int address = 1)
    {
        Address = address;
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
        var buffer = new byte[256];
        var command = new StringBuilder();
        try
        {
            int n;
            while ((n = await stream.ReadAsync(buffer, cts.Token)) > 0)
                for (var i = 0; i < n; i++)
                {
                    if (buffer[i] != '\r')
                    {
                        command.Append((char)buffer[i]);
                        continue;
                    }
                    var reply = Answer(command.ToString());
                    command.Clear();
                    if (reply is not null)
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + "\r"), cts.Token);
                }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    private string? Answer(string command)
    {
        // A DCON command is a lead character, the module address in two hex digits, then the rest.
        if (command.Length < 3 || !int.TryParse(command.AsSpan(1, 2), NumberStyles.HexNumber, null, out var address) || address != Address)
            return null;
        if (command is ['#', _, _, >= '0' and <= '7'])
        {
            var ch = command[3] - '0';
            lock (LastValues)
            {
                LastValues[ch] = Math.Round(ch + Math.Sin(++reads / 10.0), 3);
                return ">" + LastValues[ch].ToString("+00.000;-00.000", CultureInfo.InvariantCulture);
            }
        }
        return $"?{Address:X2}";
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
        using var module = new I7017Module(args.Length > 0 ? int.Parse(args[0]) : 10001, args.Length > 1 ? int.Parse(args[1]) : 1);
        Console.WriteLine($"I-7017 stand-in (address {module.Address}) listening on 127.0.0.1:{module.Port}");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
    }
}

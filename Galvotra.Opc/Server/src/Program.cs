using System.Net.Sockets;

namespace Galvotra.Opc.Ua.Server;

static class Program
{
    /// <summary>Exit codes as in the other plugins: 2 bad URI, 3 socket error (port taken), 1 other, 0 when the hub has gone.</summary>
    static async Task<int> Main(string[] args)
    {
        try
        {
            var uri = new Uri(args.Length > 0 ? args[0] : "opc.tcp://0.0.0.0:4840");
            using var cts = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
            await new OpcUaServerPlugin(uri).Run(cts.Token);
            return 0;
        }
        catch (UriFormatException e)
        {
            Console.Error.WriteLine("invalid URI: " + e.Message);
            return 2;
        }
        catch (SocketException e)
        {
            Console.Error.WriteLine("connection error: " + e.Message);
            return 3;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return 1;
        }
    }
}

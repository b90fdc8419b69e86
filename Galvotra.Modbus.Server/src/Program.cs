/*
 * Runs the Modbus server from the command line. It listens on the URI in the first argument, or on
 * all interfaces at port 502, until Ctrl+C, and turns failures into exit codes.
 */
using System.Net.Sockets;

namespace Galvotra.Modbus.Server;

static class Program {
    static async Task<int> Main(string[] args) {
        try {
            Uri uri = args.Length > 0 ? new Uri(args[0]) : new Uri("mb.tcp://0.0.0.0:502");
            using var cts = new CancellationTokenSource();
            // Cancelling the event keeps the process alive, so Run ends through the token and Main
            // returns 0.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
            var plugin = new MbServerPlugin(uri);
            await plugin.Run(cts.Token);
            return 0;
        }
        catch (UriFormatException e) {
            // The plugin constructor also throws this for a scheme other than mb.tcp.
            Console.Error.WriteLine("invalid URI: " + e.Message);
            return 2;
        }
        catch (SocketException e) {
            // The constructor binds the port, so a port already in use fails here.
            Console.Error.WriteLine("connection error: " + e.Message);
            return 3;
        }
        catch (Exception e) {
            Console.Error.WriteLine(e);
            return 1;
        }
    }
}

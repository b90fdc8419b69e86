/*
 * Starts the client for one DCON module. With "--profile" it prints the generated channel map as
 * JSON and exits. Otherwise the device URI in the first argument must have a known DCON scheme,
 * and it is opened as a TCP connection or a serial port whose stream IcpClientPlugin then runs on.
 * Exit codes are 2 for a missing, malformed or unknown URI, 3 for a socket error, 1 for any other
 * exception, and 0 once the plugin returns.
 */
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;
using System.Web;

namespace Galvotra.Icp.Client;

internal static class Program
{
    static async Task<int> Main(string[] args)
    {
        // "--profile MODEL ADRDEV [MAPID]" prints the channel map of a known module for its device profile.
        if (args is ["--profile", var model, var adrDev, ..])
        {
            Console.WriteLine(JsonSerializer.Serialize(
                IcpProfileGenerator.Generate(model, int.Parse(adrDev), args.ElementAtOrDefault(3)), Json.Options));
            return 0;
        }

        if (args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
        {
            Console.Error.WriteLine("Missing device URI argument.");
            return 2;
        }

        try
        {
            // i7017+tcp://host:port is a module behind a serial-to-Ethernet converter (10001 is its first
            // port), i7017:/dev/ttyS0?baudrate=9600 one on a serial port.
            var uri = new Uri(args[0]);
            if (!IcpModuleCatalog.IsKnownDconScheme(uri.Scheme))
            {
                Console.Error.WriteLine($"not a DCON module scheme: {uri.Scheme}");
                return 2;
            }

            Stream stream;
            if (uri.Scheme.EndsWith("+tcp", StringComparison.OrdinalIgnoreCase))
            {
                var tcp = new TcpClient();
                // For a scheme Uri does not know, a URI without a port has Port -1, so 10001 is
                // used.
                await tcp.ConnectAsync(uri.Host, uri.Port > 0 ? uri.Port : 10001);
                stream = tcp.GetStream();
            }
            else
            {
                var baud = HttpUtility.ParseQueryString(uri.Query)["baudrate"];
                // With no baudrate query parameter the port runs at 9600; a non-numeric one throws
                // FormatException and ends with exit code 1.
                var port = new SerialPort(uri.AbsolutePath, baud is null ? 9600 : int.Parse(baud));
                port.Open();
                stream = port.BaseStream;
            }

            await new IcpClientPlugin(uri, new DconPort(stream)).Run();
        }
        catch (UriFormatException ex)
        {
            Console.Error.WriteLine($"invalid URI: {ex.Message}");
            return 2;
        }
        catch (SocketException ex)
        {
            Console.Error.WriteLine($"connection error: {ex.Message}");
            return 3;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.ToString());
            return 1;
        }

        return 0;
    }
}

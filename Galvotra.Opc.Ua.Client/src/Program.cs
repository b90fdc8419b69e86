/*
 * Validates the endpoint argument, connects the device adapter and runs the plugin. Failures
 * become exit codes: 2 for a missing or malformed URI, 3 for socket errors and 1 for anything
 * else, with 0 once Run completes.
 */
using Galvotra.Opc.Ua.Client.Infrastructure;
using System.Net.Sockets;

namespace Galvotra.Opc.Ua.Client;

internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
        {
            Console.Error.WriteLine("Missing endpoint URI argument.");
            return 2;
        }

        try
        {
            var settings = new OpcUaClientSettings();
            var device = new SdkDeviceAdapter();
            var uri = new Uri(args[0]);

            // Only opc.https is rewritten, to https with host, port and path kept; other schemes
            // pass through as given.
            if (uri.Scheme == "opc.https")
            {
                var builder = new UriBuilder(uri);
                builder.Scheme = Uri.UriSchemeHttps;
                uri = builder.Uri;
            }

            await device.ConnectAsync(uri);
            var plugin = new OpcUaClientPlugin(settings, device);
            await plugin.Run();
        }
        catch (UriFormatException ex)
        {
            Console.Error.WriteLine("invalid URI: " + ex.Message);
            return 2;
        }
        catch (SocketException ex)
        {
            Console.Error.WriteLine("connection error: " + ex.Message);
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

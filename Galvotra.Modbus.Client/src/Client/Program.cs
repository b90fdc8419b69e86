/*
 * Entry point: takes the endpoint URI as the first argument, connects the device adapter, then
 * runs the plugin until Run returns. Exit codes are 2 for a missing argument or malformed URI, 3
 * for socket errors, 1 for anything else and 0 after a normal finish.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Galvotra.Modbus;
using Galvotra.Modbus.Client.Infrastructure;

namespace Galvotra.Modbus.Client;

internal static class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
        {
            Console.Error.WriteLine("Missing endpoint URI argument.");
            return 2;
        }

        try
        {
            var settings = new MbClientSettings { EndpointUrl = args[0] };
            var device = new SdkDeviceAdapter();
        
            // The plugin is only built after ConnectAsync completes without throwing.
            await device.ConnectAsync(new Uri(settings.EndpointUrl));
        
                    
            await new MbClientPlugin(settings, device).Run();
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

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Galvotra.Tests;

/// <summary>Waiting for a condition, and a free loopback port for a server a test starts.</summary>
static class TestWait
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task Until(Func<bool> condition, string what, int seconds = 15)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), $"timed out waiting for {what}");
            await Task.Delay(20);
        }
    }
}

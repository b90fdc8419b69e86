using System;
using System.Net.Sockets;

namespace Galvotra;

public class SocketPair : IDisposable
{
    public SocketPair(bool blocking = false)
    {
        // Port 0 lets the system choose a free loopback port, which LocalEndpoint reports after
        // Start.
        using TcpListener listener = new(System.Net.IPAddress.Loopback, 0){ ExclusiveAddressUse = true };
        listener.Start();
        client = new(){ ExclusiveAddressUse = true };
        client.Connect((System.Net.IPEndPoint)listener.LocalEndpoint);
        Socket1 = listener.AcceptSocket();
        Socket1.Blocking = blocking;
        client.Client.Blocking = blocking;
        // Only the listener is closed (by the using); the accepted socket stays open and belongs to this pair.
    }
    public Socket Socket1 { get; }
    public Socket Socket2 { get => client.Client; }

    private readonly TcpClient client; // the connecting socket

    private bool disposedValue;
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Disposing the client also releases Socket2.
                client.Dispose();
                Socket1.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

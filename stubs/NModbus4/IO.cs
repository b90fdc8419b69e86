// Stand-in for the NModbus4 package (not served on NuGet): the transports of Modbus.IO that
// Galvotra.Modbus.Client hands to the masters (see Device.cs).
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus.IO;

/// <summary>The byte stream a master talks over.</summary>
public interface IStreamResource : IDisposable
{
    Stream Stream { get; }
}

public sealed class TcpClientAdapter(TcpClient client, bool ownsClient) : IStreamResource
{
    public Stream Stream => client.GetStream();

    public void Dispose()
    {
        if (ownsClient)
            client.Dispose();
    }
}

public sealed class SerialPortAdapter(SerialPort port, bool ownsPort) : IStreamResource
{
    public Stream Stream => port.BaseStream;

    public void Dispose()
    {
        if (ownsPort)
            port.Dispose();
    }
}

/*
 * Tracks the driver streams in a concurrent map, each with its own cancellation source, and gives
 * every socket stream a background task. That task polls for the connection and reports the stream
 * ready. It then runs a read loop beside a write loop and a timeout ticker. When reading ends it
 * stops the other two and reports the read's outcome. Removing a stream cancels its source before
 * disposing its socket or serial port, which is why RunSocket reports nothing after a removal.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Galvotra.Streams;

/// <summary>
/// Runs the streams of the device drivers: waits for a socket to connect, then reads it, writes the
/// queued output and checks timeouts and the regular request. A removed stream is closed silently.
/// </summary>
public class StreamsProcessor
{
    public static StreamsProcessor Instance { get; } = new();

    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly ILogger logger = AppConfig.GetLogger<StreamsProcessor>();
    private readonly ConcurrentDictionary<IGalvotraStream, CancellationTokenSource> streams = new();

    public IGalvotraStream CreateStream(Socket socket) => new GalvotraSocketStream(socket);

    public IGalvotraStream CreateStream(SerialPort port) => new SerialPortStream(port);

    public void AddStream(IGalvotraStream stream)
    {
        var cts = new CancellationTokenSource();
        // Adding the same stream twice keeps the first source and task.
        if (!streams.TryAdd(stream, cts))
            return;
        // Serial port streams are only registered here, so RemoveStream can dispose their port.
        if (stream is GalvotraSocketStream socketStream)
            _ = Task.Run(() => RunSocket(socketStream, cts.Token));
    }

    public void RemoveStream(IGalvotraStream stream)
    {
        if (!streams.TryRemove(stream, out var cts))
            return;
        cts.Cancel();
        switch (stream)
        {
            case GalvotraSocketStream s:
                s.Socket.Dispose();
                break;
            case SerialPortStream s:
                s.Port.Dispose();
                break;
        }
    }

    private async Task RunSocket(GalvotraSocketStream stream, CancellationToken ct)
    {
        var socket = stream.Socket;
        try
        {
            // With the 10 s limit and the 50 ms delay, the connection is polled about 200 times
            // before TimedOut is reported.
            var waitUntil = GalvotraTime.Now + ConnectTimeout;
            while (!socket.Connected)
            {
                if (GalvotraTime.Now > waitUntil)
                {
                    stream.NotifyStreamClosed(SocketError.TimedOut);
                    return;
                }
                await Task.Delay(TickInterval, ct);
            }
            stream.NotifyStreamReady();
            // A linked source stops the writer and ticker once reading ends, without cancelling
            // the stream's own token.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var writer = WriteLoop(stream, linked.Token);
            var ticker = TickLoop(stream, linked.Token);
            var error = await ReadLoop(stream, ct);
            linked.Cancel();
            // ContinueWith keeps their cancellation or send exceptions from surfacing here.
            await Task.WhenAll(writer, ticker).ContinueWith(_ => { });
            if (!ct.IsCancellationRequested)
                stream.NotifyStreamClosed(error);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e)
        {
            logger.LogError(e, "Stream {stream} failed", stream);
            if (!ct.IsCancellationRequested)
                stream.NotifyStreamClosed(SocketError.SocketError);
        }
    }

    private static async Task<SocketError> ReadLoop(GalvotraSocketStream stream, CancellationToken ct)
    {
        // The buffer is reused, so the memory handed to NotifyDataRead is overwritten by the next
        // receive.
        var buffer = new byte[65536];
        try
        {
            while (true)
            {
                var n = await stream.Socket.ReceiveAsync(buffer, SocketFlags.None, ct);
                if (n == 0)
                    return SocketError.Success;
                stream.NotifyDataRead(buffer.AsMemory(0, n));
            }
        }
        catch (SocketException e)
        {
            return e.SocketErrorCode;
        }
        catch (ObjectDisposedException)
        {
            return SocketError.OperationAborted;
        }
    }

    private static async Task WriteLoop(GalvotraSocketStream stream, CancellationToken ct)
    {
        await foreach (var data in stream.OutputData.ReadAllAsync(ct))
        {
            stream.NextToSend = data;
            // Each send may take only part of the data: 100 bytes with 60 sent leaves 40 in
            // NextToSend for the next call.
            while (!stream.NextToSend.IsEmpty)
                stream.NextToSend = stream.NextToSend[await stream.Socket.SendAsync(stream.NextToSend, SocketFlags.None, ct)..];
            stream.NotifyDataWritten();
        }
    }

    private static async Task TickLoop(GalvotraSocketStream stream, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TickInterval);
        // Timeouts are checked once right away, then on each tick until cancellation.
        do
            stream.CheckForTimeouts(GalvotraTime.Now);
        while (await timer.WaitForNextTickAsync(ct));
    }
}

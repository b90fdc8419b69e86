/*
 * Wraps an already open socket whose reading and writing are done by outside code: events fire
 * only when that code calls the Notify methods, and bytes to send are taken from OutputData, the
 * base class's output channel. Liveness is kept in one of two ways. With an interval but no
 * regular request, AdjustRegularRequest turns on TCP keep-alive on the socket. With both set,
 * CheckForTimeouts, called with the current time, queues the regular request each time the
 * interval has passed, and it also clears expired entries from Timeouts.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Galvotra.Aspects;

namespace Galvotra.Streams;

/// <summary>
/// A wrapper around an already open <see cref="Socket"/>.
/// </summary>
/// <param name="socket">An already open socket</param>
internal class GalvotraSocketStream(Socket socket) : GalvotraStream
{
    #region Stream events

    /// <summary>
    /// Arguments for <see cref="GalvotraSocketStream.StreamDataRead"/>
    /// </summary>
    public override event EventHandler<GalvotraStreamReadEventArgs>? StreamDataRead;

    /// <summary>
    /// Arguments for <see cref="GalvotraSocketStream.StreamReady"/>
    /// </summary>
    public override event EventHandler<GalvotraStreamEventArgs>? StreamReady;

    /// <summary>
    /// Arguments for <see cref="GalvotraSocketStream.StreamClosed"/>
    /// </summary>
    public override event EventHandler<GalvotraStreamEventArgs>? StreamClosed;

    /// <summary>
    /// Arguments for <see cref="GalvotraSocketStream.Timeout"/>
    /// </summary>
    public override event EventHandler<TimeoutEventArgs>? Timeout;

    /// <inheritdoc />
    protected override void AdjustRegularRequest()
    {
        // Keep-alive is turned off when there is no interval, or when a regular request exists,
        // because CheckForTimeouts then sends that request itself.
        if (RegularRequestInterval == TimeSpan.Zero || RegularRequest is not null)
            Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, false);
        else 
        {
            if (RegularRequest is null)
            {
                // The interval is floored to whole seconds and capped at int.MaxValue, so 90.7
                // seconds gives 90; an interval under one second gives 0.
                var seconds = (int)Math.Min(Math.Floor(RegularRequestInterval.TotalSeconds), int.MaxValue);
                // Half the interval, with a minimum of 1: 10 seconds gives 5, while 3 seconds
                // gives 1.
                var retryProbeSeconds = seconds >= 4 ? seconds / 2 : 1;
                Socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.DontRoute, 3);
                Socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.BlockSource, retryProbeSeconds);
                Socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, seconds);
                Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            }
        }
    }

    #endregion

    /// <summary>
    /// The Socket we are wrapping
    /// </summary>
    internal Socket Socket { get; } = socket;

    private readonly ILogger logger = AppConfig.GetLogger("GalvotraSocketStream-" + socket);
    public ReadOnlyMemory<byte> NextToSend;
    /// <summary>
    /// Starts at the default minimum value, so the first check with an interval and a request set
    /// queues the request at once.
    /// </summary>
    private DateTimeOffset lastDataSendTimestamp;

    /// <inheritdoc />
    public ChannelReader<ReadOnlyMemory<byte>> OutputData => outputQueue.Reader;

    /// <summary>
    /// Gets if the stream is ready
    /// </summary>
    public bool IsReady { get; private set; } = false; 

    /// <summary>
    /// <see cref="StreamReady"/>
    /// </summary>
    public void NotifyStreamReady()
    {
        // StreamReady is raised at most once per instance, because IsReady is never reset here.
        if (IsReady)
            return;

        IsReady = true;
        StreamReady?.Invoke(this, new GalvotraStreamEventArgs(SocketError.Success));
    }

    /// <summary>
    /// <see cref="StreamClosed"/>
    /// </summary>
    public void NotifyStreamClosed(SocketError socketError = SocketError.Success) => 
        StreamClosed?.Invoke(this, new GalvotraStreamEventArgs(socketError));

    /// <summary>
    /// <see cref="StreamDataRead"/>
    /// </summary>
    public void NotifyDataRead(ReadOnlyMemory<byte> bytes) => 
        StreamDataRead?.Invoke(this, new GalvotraStreamReadEventArgs(bytes));

    /// <summary>
    /// <see cref="StreamDataWritten"/>
    /// </summary>
    public void NotifyDataWritten()
    {
    }

    /// <summary>
    /// <see cref="Timeout"/>
    /// </summary>
    public void CheckForTimeouts(DateTimeOffset ts)
    {
        // The query is deferred and is enumerated twice, once by Any and once by the loop; every
        // key at or before ts is removed.
        var timeouts = from x in Timeouts.Keys where x <= ts select x;
        if (timeouts.Any())
        {
            foreach (var timeout in timeouts)
                Timeouts.TryRemove(timeout, out _);
            // One event is raised however many timeouts expired; for example, entries at t1 and
            // t2, both before ts, give a single event.
            Timeout?.Invoke(this, new TimeoutEventArgs(ts));
        }
        if (RegularRequestInterval != TimeSpan.Zero && RegularRequest is not null)
        {
            if (lastDataSendTimestamp + RegularRequestInterval <= ts)
            {
                // This also raises MayNeedToRestartPoll through the base QueueOutput.
                QueueOutput(RegularRequest);
                lastDataSendTimestamp = ts;
            }
        }
    }

    /// <summary>
    /// Get <see cref="Object.ToString"/>
    /// </summary>
    public override string ToString()
    {
        // The endpoints are shown only while the socket reports itself as connected.
        if (Socket.Connected)
            return $"{GetType().Name} for {Socket.AddressFamily} {Socket.LocalEndPoint}-{Socket.RemoteEndPoint}";
        else
            return $"{GetType().Name} (not connected)";
    }
}

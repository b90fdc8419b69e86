using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Channels;
using Galvotra.Aspects;

namespace Galvotra.Streams;

/// <summary>
/// Arguments for <see cref="IGalvotraStream.StreamDataRead"/>
/// </summary>
public class GalvotraStreamReadEventArgs(ReadOnlyMemory<byte> bytesRead) : EventArgs
{
    /// <summary>
    /// The data that was read
    /// </summary>
    public ReadOnlyMemory<byte> BytesRead { get; } = bytesRead;
}

/// <summary>
/// Arguments for <see cref="IGalvotraStream.StreamReady"/>, <see cref="IGalvotraStream.StreamClosed"/>, <see cref="IGalvotraStream.StreamDataWritten"/>
/// </summary>
public class GalvotraStreamEventArgs(SocketError socketError) : EventArgs
{
    /// <summary>
    /// Socket error, if it was an error-based signal
    /// </summary>
    public SocketError SocketError { get; } = socketError;
}

/// <summary>
/// Arguments for <see cref="IGalvotraStream.Timeout"/>
/// </summary>
/// <param name="timestamp">The time when the timeouts were triggered</param>
public class TimeoutEventArgs(DateTimeOffset timestamp) : EventArgs
{
    /// <summary>
    /// The time when the timeout(s) triggered
    /// </summary>
    public DateTimeOffset Timestamp { get; } = timestamp;
}

/// <summary>
/// Stream for transmitting and receiving requests
/// </summary>
internal abstract class GalvotraStream : IGalvotraStream
{
    #region Events

    /// <summary>
    /// Arguments for <see cref="GalvotraStream.StreamDataRead"/>
    /// </summary>
    public abstract event EventHandler<GalvotraStreamReadEventArgs>? StreamDataRead;

    /// <summary>
    /// Arguments for <see cref="GalvotraStream.StreamReady"/>
    /// </summary>
    public abstract event EventHandler<GalvotraStreamEventArgs>? StreamReady;

    /// <summary>
    /// Arguments for <see cref="GalvotraStream.StreamClosed"/>
    /// </summary>
    public abstract event EventHandler<GalvotraStreamEventArgs>? StreamClosed;

    /// <summary>
    /// Arguments for <see cref="GalvotraStream.Timeout"/>
    /// </summary>
    public abstract event EventHandler<TimeoutEventArgs>? Timeout;

    /// <summary>
    /// Called when <see cref="RegularRequestInterval"/>, <see cref="RegularRequest"/>
    /// </summary>
    /// <remarks>
    /// Handler for this function should apply any appropriate settings
    /// onto the underlying stream
    /// </remarks>
    protected abstract void AdjustRegularRequest();

    /// <summary>
    /// Occurs if there has been a write, and other side may not react
    /// on their own, and therfore shall restart poll.
    /// </summary>
    public event EventHandler? MayNeedToRestartPoll;
    #endregion

    /// <inheritdoc />
    public virtual void QueueOutput(DeviceRequest request) 
    {
        // TryWrite on an unbounded channel does not block, and the result is ignored, so a
        // completed channel drops the request silently.
        outputQueue.Writer.TryWrite(request.Bytes);
        // Every queued request raises this event, because the other side may stay silent until it
        // is polled.
        MayNeedToRestartPoll?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Backing field for <see cref="RegularRequestInterval"/>
    /// </summary>
    private TimeSpan _regularRequestInterval;

    /// <inheritdoc />
    public TimeSpan RegularRequestInterval
    {
        get { return _regularRequestInterval; }
        set
        {
            // Assigning the same value does nothing, so AdjustRegularRequest runs only on a real
            // change.
            if (value != _regularRequestInterval)
            {
                // A negative interval is rejected, while zero is accepted and is the value the
                // subclasses treat as "no regular request".
                if (value.Ticks < 0)
                    throw new ArgumentOutOfRangeException(nameof(value), "Request interval cannot be negative");
                _regularRequestInterval = value;
                AdjustRegularRequest();
            }
        }
    }

    private DeviceRequest? _regularRequest;

    /// <inheritdoc />
    public DeviceRequest? RegularRequest
    {
        get => _regularRequest;
        set
        {
            // Setting null while already null skips AdjustRegularRequest, but every non-null
            // assignment runs it, even the same request again.
            if (value is not null || _regularRequest is not null)
            {
                _regularRequest = value;
                AdjustRegularRequest();
            }
        }
    }

    /// <summary>
    /// SingleReader allows only one consumer of the output queue, which the pair stream's sender
    /// loop is.
    /// </summary>
    private static readonly UnboundedChannelOptions readChannelOptions = new() { SingleReader = true };
    protected readonly Channel<ReadOnlyMemory<byte>> outputQueue = Channel.CreateUnbounded<ReadOnlyMemory<byte>>(readChannelOptions);

    /// <summary>
    /// Created is stamped from GalvotraTime when the object is constructed, not when the stream
    /// starts.
    /// </summary>
    protected GalvotraStream() => Created = GalvotraTime.Now;

    /// <inheritdoc />
    public ConcurrentDictionary<DateTimeOffset, object> Timeouts { get; } = new();

    /// <inheritdoc />
    public DateTimeOffset Created { get; }
}

using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Extensions.Logging;
using Galvotra.Aspects;

namespace Galvotra.Streams;

/// <summary>
/// Read and write from streams a pair of streams
/// (intended to be mostly uses for pipes of standard input and output
/// which act as a pair of pipes, rather than a single duplex pipe)
/// </summary>
internal class GalvotraPairStream(Stream input, Stream output) : GalvotraStream
{
    #region Stream events

    /// <summary>
    /// Arguments for <see cref="GalvotraPairStream.StreamDataRead"/>
    /// </summary>
    public override event EventHandler<GalvotraStreamReadEventArgs>? StreamDataRead;

    /// <summary>
    /// Arguments for <see cref="GalvotraPairStream.StreamReady"/>
    /// </summary>
    public override event EventHandler<GalvotraStreamEventArgs>? StreamReady;

    /// <summary>
    /// Arguments for <see cref="GalvotraPairStream.StreamClosed"/>
    /// </summary>
    public override event EventHandler<GalvotraStreamEventArgs>? StreamClosed;

    /// <summary>
    /// Arguments for <see cref="GalvotraPairStream.Timeout"/>
    /// </summary>
    public override event EventHandler<TimeoutEventArgs>? Timeout;

    /// <inheritdoc />
    protected override void AdjustRegularRequest() { }

    #endregion

    #region Sender/receiver

    /// <inheritdoc />
    public override void QueueOutput(DeviceRequest request)
    {
        // Start must run first, so requests cannot pile up in the queue before a sender exists to
        // drain them.
        if (cancellation is null)
            throw new InvalidOperationException("Stream is not started");
        base.QueueOutput(request);
    }

    [Log(false)]
    private async void RunReader(CancellationToken ct = default)
    {
        try
        {
            // One 128 KiB buffer is reused for every read, so handlers see a slice that the next
            // read overwrites and must copy any bytes they keep.
            var buf = new Byte[128 * 1024];
            int c;
            // A zero-byte read means the input has ended, and the loop exits quietly without
            // calling Stop or raising StreamClosed.
            while ((c = await input.ReadAsync(buf, ct)) > 0)
            {
                StreamDataRead?.Invoke(this, new GalvotraStreamReadEventArgs(buf.AsMemory(0, c)));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Any failure other than cancellation closes the whole pair, so the sender stops too.
            logger.LogError(e, $"Reading input failed, stopping");
            Stop();
        }
    }

    [Log(false)]
    private async void RunSender(CancellationToken ct = default)
    {
        try
        {
            ReadOnlyMemory<byte> payload;
            // Dequeuing an empty payload ends the sender loop as well as cancellation does.
            while (!(payload = await outputQueue.Reader.ReadAsync(ct)).IsEmpty)
            {
                await output.WriteAsync(payload, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            logger.LogError(e, "Output queue handling failed, stopping");
            // A write failure is reported to StreamClosed as ConnectionReset, while a normal Stop
            // reports Success.
            Stop(SocketError.ConnectionReset);
        }
    }

    #endregion

    #region Lifespan

    /// <summary>
    /// Start the stream
    /// </summary>
    public void Start()
    {
        // The lock keeps two concurrent Start calls from both creating a token source and
        // launching duplicate loops.
        lock (this)
        {
            if (cancellation is not null)
                throw new InvalidOperationException("Galvotra stream already started");

            cancellation = new();
            RunReader(ct: cancellation.Token);
            RunSender(ct: cancellation.Token);
        }
        // This is raised outside the lock, so handlers may call Stop or QueueOutput without
        // re-entering it.
        StreamReady?.Invoke(this, new GalvotraStreamEventArgs(SocketError.Success));
    }

    /// <summary>
    /// Stop the stream
    /// </summary>
    public void Stop() => Stop(SocketError.Success);

    [Log(false)]
    private void Stop(SocketError error)
    {
        lock (this)
        {
            if (cancellation is not null)
            {
                cancellation.Cancel();
                // Clearing the field makes repeated Stop calls no-ops and makes QueueOutput throw
                // until Start runs again.
                cancellation = null;
                StreamClosed?.Invoke(this, new GalvotraStreamEventArgs(error));
            }
        }
    }

    #endregion

    private static readonly ILogger logger = AppConfig.GetLogger<GalvotraPairStream>();

    private CancellationTokenSource? cancellation;
}

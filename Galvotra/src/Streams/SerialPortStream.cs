using System;
using System.IO.Ports;

namespace Galvotra.Streams;

/// <summary>
/// Create a new wrapper around a serial port
/// </summary>
/// <param name="port">The port to wrap</param>
internal class SerialPortStream(SerialPort port) : GalvotraStream
{
    #region Stream events

    /// <summary>
    /// Arguments for <see cref="SerialPortStream.StreamDataRead"/>
    /// </summary>
    public override event EventHandler<GalvotraStreamReadEventArgs>? StreamDataRead;

    /// <summary>
    /// Arguments for <see cref="SerialPortStream.StreamReady"/>
    /// </summary>
    public override event EventHandler<GalvotraStreamEventArgs>? StreamReady;

    /// <summary>
    /// Arguments for <see cref="SerialPortStream.StreamClosed"/>
    /// </summary>
    public override event EventHandler<GalvotraStreamEventArgs>? StreamClosed;

    /// <summary>
    /// Arguments for <see cref="SerialPortStream.Timeout"/>
    /// </summary>
    public override event EventHandler<TimeoutEventArgs>? Timeout;

    /// <inheritdoc />
    protected override void AdjustRegularRequest() { }

    #endregion

    /// <summary>
    /// The port we are wrapping
    /// </summary>
    internal SerialPort Port { get; } = port;
}

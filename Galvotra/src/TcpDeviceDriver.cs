/*
 * Connects a device over TCP. StartConnection wraps a new client's socket in a stream, subscribes
 * the ready, data and close handlers, and registers the stream before connecting. When the stream
 * becomes ready, the driver moves to SettingUp. It goes to Running if the profile already maps
 * channels, and otherwise requests the profile. A close reports a device error and calls Kick, and
 * CleanupConnection later detaches the handlers. Changes to the data-request interval tag are
 * pushed into the current stream.
 */
using System.Net.Sockets;
using DynamicData.Binding;
using Metalama.Patterns.Observability;
using Microsoft.Extensions.Logging;
using Galvotra.Streams;
using Galvotra.Tags;

namespace Galvotra;

public abstract class TcpDeviceDriver : DeviceDriver
{
  protected readonly StreamsProcessor streams;

  protected abstract ushort DefaultPort { get; }

  protected IGalvotraStream? GalvotraStream { get; private set; }

  protected TcpDeviceDriver(int deviceId, Uri uri, StreamsProcessor streams)
    : base(deviceId, uri)
  {
    this.streams = streams;
    
    DataRequestIntervalTag.WhenValueChanged(x => x.Value)
        .Subscribe(x =>
        {
          if (GalvotraStream is {} stream)
            stream.RegularRequestInterval = x as TimeSpan? ?? DefaultDataRequestInterval;
        });
  }

  void OnClose(object? sender, GalvotraStreamEventArgs e)
  {
    // After disposal a close is ignored, so no error is reported and Kick is not called.
    if (IsDisposed)
      return;
    
    var msg = e.SocketError != SocketError.Success
        ? $"Сетевая ошибка: {e.SocketError}."
        : "Соединение закрыто.";

    // In ConfigError the reconnect note is omitted, although Kick is still called below.
    if (State != DriverState.ConfigError)
      msg += " Производится повторное подключение.";
    
    NotifyDeviceError(new DeviceError(msg, false));
    Kick(ct: CancellationToken.None);
  }
  
  protected override async Task StartConnection(CancellationToken ct = default)
  {
    var client = new TcpClient();
    GalvotraStream = streams.CreateStream(client.Client);
    GalvotraStream.StreamReady += OnSettingUp;
    GalvotraStream.StreamDataRead += OnReceive;
    GalvotraStream.StreamClosed += OnClose;

    SetupGalvotraStream(GalvotraStream);

    // Registration comes before ConnectAsync, so the stream is already known to the processor when
    // the connection completes.
    streams.AddStream(GalvotraStream);

    try
    {
      var port = Uri.Port > 0 ? Uri.Port : DefaultPort;
      await client.ConnectAsync(Uri.Host, port, ct);
    }
    catch (SocketException e)
    {
      // A socket failure is only logged, and the stream stays registered with its handlers
      // attached.
      logger.LogError("Connection to {Uri} failed (to be retried): {msg}", Uri, e.Message);
    }
    catch
    {
      // Any other failure, cancellation included, undoes the registration and subscriptions,
      // disposes the client and rethrows.
      streams.RemoveStream(GalvotraStream);
      GalvotraStream.StreamReady -= OnSettingUp;
      GalvotraStream.StreamDataRead -= OnReceive;
      GalvotraStream.StreamClosed -= OnClose;
      GalvotraStream = null;
      client.Dispose();
      throw;
    }
  }

  protected abstract void OnReceive(object? sender, GalvotraStreamReadEventArgs e);

  protected override void CleanupConnection(bool force = false)
  {
    // A reconnect after a close and a dispose can clean up at once: each works on the stream it took.
    var stream = GalvotraStream;
    GalvotraStream = null;
    if (stream is not null)
    {
      streams.RemoveStream(stream);
      stream.StreamReady -= OnSettingUp;
      stream.StreamDataRead -= OnReceive;
      stream.StreamClosed -= OnClose;
    }
  }

  /// <summary>
  /// Настроить параметры потока (например, интервал регулярного опроса).
  /// </summary>
  protected virtual void SetupGalvotraStream(IGalvotraStream ss)
  {
    
  }

  protected virtual void OnSettingUp(object? sender, GalvotraStreamEventArgs e)
  {
    State = DriverState.SettingUp;

    // Only a channel-mapping profile with at least one channel skips the profile request.
    if (Profile is IDeviceProfileWithChannelMap { ChannelsCount: > 0 })
    {
      State = DriverState.Running;
    }
    else
      RequestProfile();
  }

  protected override void Dispose(bool disposing)
  {
    base.Dispose(disposing);
    Kick(ct: CancellationToken.None);
  }
}

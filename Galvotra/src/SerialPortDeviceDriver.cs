/*
 * Connects a device over a serial port whose settings come from the device URI. The URI path
 * becomes the port name, and query keys override the subclass's default baud rate, data bits,
 * parity and stop bits. StartConnection builds the port, lets subclasses adjust it through
 * SetupPort, opens it, and registers its stream with the shared StreamsProcessor.
 * CleanupConnection unregisters that stream.
 */
using System.IO.Ports;
using Microsoft.Extensions.Logging;
using Galvotra.Streams;

namespace Galvotra;

public abstract class SerialPortDeviceDriver : DeviceDriver
{
  private readonly StreamsProcessor streams;
  
  internal new SerialPortDeviceProfile? Profile
  {
    // With no profile set, the default is stored in the base profile through ??= and returned.
    get => (SerialPortDeviceProfile?)(base.Profile ??= GetDefaultProfile());
    private set => base.Profile = value;
  }

  protected IGalvotraStream? GalvotraStream { get; private set; }

  protected SerialPortDeviceDriver(int deviceId, Uri uri, StreamsProcessor streams)
      : base(deviceId, uri)
  {
    this.streams = streams;
    // Keys are lower-cased but values are not, so "?BaudRate=9600&parity=Even" yields
    // baudrate→"9600", parity→"Even". A key repeated in different case makes ToDictionary throw,
    // and a key without '=' gets "".
    var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => {
          var keyValue = x.Split('=', 2);
          return KeyValuePair.Create(keyValue[0].ToLowerInvariant(), keyValue.Length > 1 ? keyValue[1] : "");
        })
        .ToDictionary();

    var profile = GetDefaultProfile() with { PortName = uri.AbsolutePath };
    if (query.TryGetValue(nameof(SerialPort.BaudRate).ToLowerInvariant(), out var BaudRateStr))
      profile = profile with { BaudRate = int.Parse(BaudRateStr) };
    if (query.TryGetValue(nameof(SerialPort.DataBits).ToLowerInvariant(), out var DataBitsStr))
      profile = profile with { DataBits = int.Parse(DataBitsStr) };
    if (query.TryGetValue(nameof(SerialPort.Parity).ToLowerInvariant(), out var ParityStr))
      profile = profile with { Parity = Enum.Parse<Parity>(ParityStr) };
    if (query.TryGetValue(nameof(SerialPort.StopBits).ToLowerInvariant(), out var StopBitsStr))
      profile = profile with { StopBits = Enum.Parse<StopBits>(StopBitsStr) };

    Profile = profile;
  }

  protected override void CleanupConnection(bool force = false)
  {
    if (GalvotraStream != null)
    {
      streams.RemoveStream(GalvotraStream);
      GalvotraStream = null;
    }
  }

  protected override async Task StartConnection(CancellationToken ct = default)
  {
    var port = new SerialPort(
      Profile!.PortName,
      Profile.BaudRate,
      Profile.Parity,
      Profile.DataBits,
      Profile.StopBits);

    SetupPort(port);

    GalvotraStream = streams.CreateStream(port);
    logger.LogInformation("Connecting to {Uri}", Uri);
    try
    {
      port.Open();
    }
    catch (IOException e)
    {
      // An I/O failure on open is only logged, and execution falls through, so the stream is still
      // added below.
      logger.LogError("Connection to {Uri} failed (to be retried): {msg}", Uri, e.Message);
    }
    catch (Exception e)
    {
      // Any other failure is reported as a configuration error, and the stream is never
      // registered.
      FailConfig(e.ToString());
      GalvotraStream = null;
      return;
    }

    streams.AddStream(GalvotraStream);
  }

  protected abstract SerialPortDeviceProfile GetDefaultProfile();

  protected virtual void SetupPort(SerialPort port)
  {
    
  }
}

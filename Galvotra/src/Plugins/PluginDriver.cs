using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Galvotra.Streams;

namespace Galvotra;

/// <summary>
/// A device served by a plugin program. The driver starts the program that lies beside the hub's
/// executable (named without ".exe" off Windows) with the device URI as its only argument and talks
/// to it in JSON lines over its stdin and stdout (see <see cref="PluginBase"/>); the program's
/// stderr goes to the log. When the program ends it is started again.
/// </summary>
public abstract class PluginDriver : DeviceDriver
{
    protected static JsonSerializerOptions JsonOptions => Json.Options;

    /// <summary>Numbers request ids; a field so that it can be incremented with Interlocked.</summary>
    protected int nextRequestIndex;

    private readonly string pluginExeFileName;
    private readonly ConcurrentDictionary<string, PluginRequest> pending = new();
    private readonly List<byte> received = [];
    private Process? process;
    private GalvotraPairStream? stream;
    private Timer? expiryTimer;

    protected PluginDriver(int deviceId, Uri uri, string pluginExeFileName) : base(deviceId, uri)
    {
        this.pluginExeFileName = pluginExeFileName;
    }

    /// <summary>A message the plugin pushed on its own, e.g. "TagUpdate".</summary>
    protected abstract Task OnNotification(string kind, JsonElement notification, CancellationToken ct = default);

    /// <summary>The reply to <paramref name="request"/>; op is its name ("OK", "ERROR", "ReadTag"...).</summary>
    protected virtual Task OnResponse(string op, PluginMessage? request, JsonElement message, CancellationToken ct = default)
        => Task.CompletedTask;

    protected void QueueOutput(PluginRequest request)
    {
        if (stream is not { } s)
        {
            logger.LogDebug("Plugin is not running, {op} {id} dropped", request.Op, request.CorrelationId);
            return;
        }
        pending[request.CorrelationId] = request;
        s.QueueOutput(request);
    }

    /// <summary>
    /// Writes a hub value of a mapped tag to the device: WriteTag with the channel's DeviceAddr.
    /// False when the profile maps no channel to that tag address.
    /// </summary>
    public bool WriteTag(string tagAddr, object? value)
    {
        if (Profile is not IDeviceProfileWithChannelMap map || !map.ChannelByTagAddr.TryGetValue(tagAddr, out var rule))
            return false;
        QueueOutput(new PluginRequest($"WriteTag-{Interlocked.Increment(ref nextRequestIndex)}", "WriteTag",
            new WriteTagRequest(rule.DeviceAddr, value), GalvotraTime.UtcNow.AddSeconds(30)));
        return true;
    }

    protected override Task StartConnection(CancellationToken ct = default)
    {
        var name = !OperatingSystem.IsWindows() && pluginExeFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? pluginExeFileName[..^4]
            : pluginExeFileName;
        var p = new Process
        {
            StartInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, name))
            {
                ArgumentList = { Uri.OriginalString },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            },
            EnableRaisingEvents = true,
        };
        p.Exited += OnProcessExited;
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
                logger.LogInformation("{plugin}: {line}", name, e.Data);
        };
        process = p;
        p.Start();
        p.BeginErrorReadLine();

        var s = new GalvotraPairStream(p.StandardOutput.BaseStream, p.StandardInput.BaseStream);
        s.StreamDataRead += OnDataRead;
        s.StreamReady += OnSettingUp;
        stream = s;
        expiryTimer = new Timer(_ => ExpireRequests(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        s.Start();
        return Task.CompletedTask;
    }

    private void OnSettingUp(object? sender, GalvotraStreamEventArgs e)
    {
        State = DriverState.SettingUp;

        // A profile that already has channels skips the profile request and goes straight to Running.
        if (Profile is IDeviceProfileWithChannelMap { ChannelsCount: > 0 })
            State = DriverState.Running;
        else
            RequestProfile();
    }

    private void OnProcessExited(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(sender, process) || IsDisposed)
            return;
        var code = process!.ExitCode;
        // Exit code 2 means the plugin refused the device URI; restarting would not help. The URI is told without user info (a password).
        if (code == 2)
            FailConfig($"плагин {pluginExeFileName} отверг адрес устройства {Uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.Unescaped)}");
        else
            NotifyDeviceError(new DeviceError($"Плагин {pluginExeFileName} завершился с кодом {code}. Производится повторный запуск.", false));
        Kick();
    }

    private void OnDataRead(object? sender, GalvotraStreamReadEventArgs e)
    {
        // The read buffer is reused, so bytes are kept until their line is complete.
        received.AddRange(e.BytesRead.Span);
        int end;
        while ((end = received.IndexOf((byte)'\n')) >= 0)
        {
            var line = received.GetRange(0, end).ToArray();
            received.RemoveRange(0, end + 1);
            try
            {
                var frame = JsonSerializer.Deserialize<PluginFrame>(line, JsonOptions)!;
                var body = frame.Body is JsonElement b ? b : default;
                if (frame.Id is null)
                    OnNotification(frame.Op, body).GetAwaiter().GetResult();
                else
                {
                    pending.TryRemove(frame.Id, out var request);
                    OnResponse(frame.Op, request?.Request, body).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Plugin message failed: {line}", System.Text.Encoding.UTF8.GetString(line));
            }
        }
    }

    private void ExpireRequests()
    {
        var now = GalvotraTime.UtcNow;
        foreach (var (id, request) in pending)
        {
            if (request.ExpiresAt > now || !pending.TryRemove(id, out _))
                continue;
            logger.LogWarning("Plugin did not answer {op} {id} in time", request.Op, id);
            try
            {
                OnResponse("ERROR", request.Request, JsonSerializer.SerializeToElement(new PluginErrorMessage("timeout"), JsonOptions))
                    .GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Handling the timeout of {op} failed", request.Op);
            }
        }
    }

    protected override void CleanupConnection(bool force = false)
    {
        expiryTimer?.Dispose();
        expiryTimer = null;
        if (stream is { } s)
        {
            stream = null;
            s.StreamDataRead -= OnDataRead;
            s.StreamReady -= OnSettingUp;
            s.Stop();
        }
        if (process is { } p)
        {
            // The exit that follows is wanted, so it must not start the program again.
            process = null;
            p.Exited -= OnProcessExited;
            try
            {
                p.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { }
            p.Dispose();
        }
        pending.Clear();
        received.Clear();
    }
}

using System.Text;
using System.Text.Json;

namespace Galvotra;

/// <summary>
/// The plugin side of the channel to the hub (see <see cref="PluginDriver"/>): requests come one JSON
/// line each on stdin, replies and notifications go one line each to stdout. Logs belong on stderr.
/// </summary>
public abstract class PluginBase(string pluginName)
{
    public static JsonSerializerOptions JsonOptions => Json.Options;

    private static readonly Stream stdout = Console.OpenStandardOutput();

    /// <summary>Answers one request; an exception it throws is answered with <see cref="PluginErrorMessage"/>.</summary>
    protected abstract Task<PluginMessage> OnMessage(string? requestId, string op, JsonElement request, CancellationToken ct);

    /// <summary>Pushes a notification.</summary>
    protected void Send(PluginMessage msg) => Send(null, msg);

    protected void Send(string? requestId, PluginMessage msg)
    {
        var line = JsonSerializer.SerializeToUtf8Bytes(new PluginFrame(requestId, msg.GetMessageName(), msg), JsonOptions);
        // Notifications come from device threads, so each line is written whole under the lock.
        lock (stdout)
        {
            stdout.Write(line);
            stdout.WriteByte((byte)'\n');
            stdout.Flush();
        }
    }

    /// <summary>Answers requests one at a time until stdin ends (the hub has gone) or ct is cancelled.</summary>
    public async Task Run(CancellationToken ct = default)
    {
        using var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
        while (true)
        {
            string? line;
            try
            {
                line = await input.ReadLineAsync(ct).AsTask().WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (line is null)
                return;
            if (string.IsNullOrWhiteSpace(line))
                continue;

            PluginFrame? frame = null;
            PluginMessage reply;
            try
            {
                frame = JsonSerializer.Deserialize<PluginFrame>(line, JsonOptions)!;
                reply = await OnMessage(frame.Id, frame.Op, frame.Body is JsonElement body ? body : default, ct);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{pluginName}: {frame?.Op ?? "request"} failed: {ex.Message}");
                reply = PluginErrorMessage.FromException(ex);
            }
            Send(frame?.Id, reply);
        }
    }
}

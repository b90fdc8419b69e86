using System.Text;
using System.Threading.Channels;

namespace Galvotra.Icp.Client;

/// <summary>
/// A DCON line to I-7000 modules: a command is ASCII ending in CR, and the addressed module answers one
/// line ending in CR ('>' or '!' done, '?' refused). One command is out at a time.
/// </summary>
internal sealed class DconPort
{
    readonly Stream stream;
    readonly Channel<string> replies = Channel.CreateUnbounded<string>();
    readonly SemaphoreSlim gate = new(1, 1);

    public DconPort(Stream stream)
    {
        this.stream = stream;
        _ = ReadReplies();
    }

    public async Task<string> Query(string command, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            // A reply that came after its command timed out belongs to no one.
            while (replies.Reader.TryRead(out _)) { }
            await stream.WriteAsync(Encoding.ASCII.GetBytes(command + "\r"), ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(1));
            string reply;
            try
            {
                reply = await replies.Reader.ReadAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"no reply to {command}");
            }
            if (reply.Length == 0 || reply[0] is not ('>' or '!'))
                throw new InvalidOperationException($"module refused {command}: {reply}");
            return reply;
        }
        finally
        {
            gate.Release();
        }
    }

    async Task ReadReplies()
    {
        var buffer = new byte[256];
        var line = new StringBuilder();
        try
        {
            int n;
            while ((n = await stream.ReadAsync(buffer)) > 0)
                foreach (var b in buffer.AsSpan(0, n))
                {
                    if (b != '\r')
                        line.Append((char)b);
                    else
                    {
                        replies.Writer.TryWrite(line.ToString());
                        line.Clear();
                    }
                }
            Console.Error.WriteLine("the module line was closed");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"the module line failed: {ex.Message}");
        }
        // The hub starts the plugin again.
        Environment.Exit(3);
    }
}

/*
 * Wraps one received NATS message so the API code can answer it. Reply serializes the data into a
 * proceeding response with a progress value, and ReplyError sends an error. Both publish on the
 * message's reply subject and block until the send completes before setting the event that wakes
 * the NATS thread.
 */
using System.Text.Json;
using NATS.Client.Core;

namespace Galvotra.Nats;

/// <summary>
/// Answers one command from the API server by replying to its reply subject.
/// </summary>
public class NatsBouncer : ICmdBouncer
{
    private static readonly GalvotraNatsJsonCommandSerializer serializer = new();
    private readonly NatsMsg<ApiCommand> msg;
    private readonly AutoResetEvent threadAwakeEvt;

    internal NatsBouncer(NatsMsg<ApiCommand> msg, AutoResetEvent threadAwakeEvt)
    {
        this.msg = msg;
        this.threadAwakeEvt = threadAwakeEvt;
    }

    public string RequestDesc => $"{msg.Data?.Iface}.{msg.Data?.Method} (reply to {msg.ReplyTo})";

    public void Reply<T>(T replyData, short progress = 100)
        => Send(ApiResponse.Proceed(JsonSerializer.SerializeToNode(replyData, Json.Options), progress));

    public void ReplyError(string message) => Send(ApiResponse.Error(message));

    private void Send(ApiResponse response)
    {
        msg.ReplyAsync<ApiResponse>(response, serializer: serializer).AsTask().GetAwaiter().GetResult();
        threadAwakeEvt.Set();
    }
}

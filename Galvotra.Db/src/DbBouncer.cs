/*
 * Posts command responses for one request ID to the database: Reply serializes a payload to JSON,
 * possibly as partial progress, while ReplyError closes the request with a message and no payload.
 */
using System.Text.Json;

namespace Galvotra.Db;



public class DbBouncer(Database db, long requestId) : ICmdBouncer
{


    public string RequestDesc { get; } = $"ID={requestId}";

    public void Reply<T>(T replyData, short progress = 100)
    {
        var now = GalvotraTime.UtcNow;
        var js = JsonSerializer.Serialize<T>(replyData, Json.Options);

        // A reply below 100 is progress and leaves the request unfinished; the error field stays null on success.
        var rsp = new CmdResponseRecord(
            requestId,
            AppConfig.NodeGuid,
            now,
            progress < 100 ? null : now,
            progress,
            null,
            js);

        db.PostCmdResponse(rsp);
    }

    /// <summary>
    /// Errors always finish the request: the finish time is set and progress is fixed at 100.
    /// </summary>
    public void ReplyError(string message)
    {
        var now = GalvotraTime.UtcNow;


        var rsp = new CmdResponseRecord(
            requestId,
            AppConfig.NodeGuid,
            now,
            now,
            100,
            message,
            null);

        db.PostCmdResponse(rsp);
    }
}

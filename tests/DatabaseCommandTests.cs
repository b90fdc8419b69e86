/*
 * Exercises the command request and response tables. A request inserted by raw SQL must raise a
 * notification, and it is pending only when it is addressed to this node or to any node. It leaves
 * the pending set once a response reaches progress 100 or an error response is sent. Each test
 * opens its own Database from the shared class fixture and disposes it.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Galvotra.Db;
using Xunit;

namespace Galvotra.Tests;

public sealed class DatabaseCommandTests(TestDb testDb) : IClassFixture<TestDb>, IDisposable
{
    private readonly Database db = testDb.Open();

    public void Dispose() => db.Dispose();

    /// <summary>
    /// Inserts a request from a random sender node that expires one minute after it is sent; a null
    /// receiverNode addresses any node. Returns the new row id.
    /// </summary>
    private long InsertRequest(Guid? receiverNode, string request = """{"rmsRequest": {"deviceId": 1}}""")
        => testDb.Scalar<long>("""
            INSERT INTO "cmdRequest" (sent, expires, "senderApp", "senderNode", "receiverApp", "receiverNode", request)
            VALUES (now(), now() + interval '1 minute', 'Test', $1, 'Hub', $2, $3::jsonb) RETURNING id
            """, Guid.NewGuid(), receiverNode, request);

    [Fact]
    public async Task NewRequestIsNotifiedAndPending()
    {
        // The listener is created before any insert so that the first notification is caught; the
        // 10-second timeout fails the test instead of hanging it.
        var notified = db.Listen("cmdRequest").FirstAsync().Timeout(TimeSpan.FromSeconds(10)).ToTask();
        await Task.Delay(TimeSpan.FromSeconds(2)); // the LISTEN is issued within a poll interval

        var toThisNode = InsertRequest(AppConfig.NodeGuid);
        var toAnyNode = InsertRequest(null);
        var toOtherNode = InsertRequest(Guid.NewGuid());

        // The notification payload is the id of the first request, as text.
        Assert.Equal(toThisNode.ToString(), await notified);
        var pending = db.GetPendingCmdRequests().ToDictionary(x => x.Id);
        Assert.True(pending.ContainsKey(toThisNode) && pending.ContainsKey(toAnyNode));
        Assert.False(pending.ContainsKey(toOtherNode));
        Assert.Equal(1, pending[toThisNode].Request.RmsRequest.DeviceId);
    }

    [Fact]
    public void ResponsesGoThroughProgressToFinished()
    {
        var id = InsertRequest(null);
        var request = db.GetPendingCmdRequests().Single(x => x.Id == id);

        // The first CreateResponse succeeds; a second one for the same request returns false.
        Assert.True(db.CreateResponse(request, out var response));
        Assert.False(db.CreateResponse(request, out _));
        Assert.Equal(AppConfig.NodeGuid, response.ResponderNode);
        var bouncer = new DbBouncer(db, id);
        // Progress 50 leaves the request pending; only progress 100 removes it.
        bouncer.Reply(new ResponseBase(), 50);
        Assert.Contains(db.GetPendingCmdRequests(), x => x.Id == id);
        bouncer.Reply(new ResponseBase(), 100);
        Assert.DoesNotContain(db.GetPendingCmdRequests(), x => x.Id == id);
        Assert.Equal(100, testDb.Scalar<short>("""SELECT progress FROM "cmdResponse" WHERE "requestId" = $1""", id));

        var failed = InsertRequest(null);
        db.SendErrorResponse(failed, "unknown device");
        Assert.Contains("unknown device", db.GetCmdResponseText(failed));
        Assert.DoesNotContain(db.GetPendingCmdRequests(), x => x.Id == failed);
    }
}

/*
 * Derived test classes get a fresh database per instance, add rows with the helpers and then call
 * Start, which runs the hub on a background task. Stop sets the shared stop event, waits for the
 * task, then resets the event so Start can be called again. Eventually polls until a condition
 * holds or 20 seconds pass and returns the last value either way, so the caller's assertion shows
 * what was seen.
 */
using Galvotra.Db;
using Galvotra.Tags;

namespace Galvotra.Tests;

/// <summary>
/// A fresh PostgreSQL database and the hub run in-process on it (from <see cref="Start"/> until <see cref="Stop"/>
/// or Dispose), with the rows the tests put in: devices, units, channels, stored tags and command requests.
/// </summary>
public abstract class HubHarness : IDisposable
{
    /// <summary>
    /// AddDevice marks devices as handled by this guid, and the constructor puts the same guid into
    /// the process-wide AppConfig.
    /// </summary>
    protected static readonly Guid Node = Guid.Parse("5d0a9d3e-7c1b-4b7e-9f3a-2f6c1e8b4a10");

    protected readonly TestDb testDb = new();
    readonly ManualResetEventSlim stopRequested = new();
    Task? run;

    protected HubHarness()
    {
        AppConfig.NodeGuid = Node;
        testDb.Open().Dispose();
    }

    protected Hub Start()
    {
        var hub = new Hub(new Database(TestDb.Host, TestDb.Port, testDb.Name, TestDb.Login, TestDb.Password), stopRequested);
        run = Task.Run(hub.Run);
        return hub;
    }

    protected void Stop()
    {
        stopRequested.Set();
        // The wait is bounded to 20 seconds and run is null if Start was never called; the reset
        // lets a later Start reuse the event.
        run?.Wait(TimeSpan.FromSeconds(20));
        stopRequested.Reset();
    }

    protected int AddDevice(int modelId, string uri, string profile)
    {
        // The profile string is cast to json by the database, so invalid JSON makes the insert
        // throw.
        int id = testDb.Scalar<int>("""INSERT INTO device (uri, "modelId", "handledBy") VALUES ($1, $2, $3) RETURNING id""", uri, modelId, Node);
        testDb.Exec("""INSERT INTO "deviceProfile" ("deviceId", contents) VALUES ($1, $2::json)""", id, profile);
        return id;
    }

    protected void AddChannel(int uid, int no, string expr)
        => testDb.Exec("""INSERT INTO "unitChannel" (uid, "unitChannelNo", expr) VALUES ($1, $2, $3)""", uid, no, expr);

    /// <summary>A stored tag (a setting the hub restores into the live tag).</summary>
    protected void StoreTag(int deviceId, int uid, string addr, TagCategory cat, string value)
    {
        // The tag group and value type come from the category, and the value is stored in tagData
        // under the same id.
        int id = testDb.Scalar<int>("""
            INSERT INTO "tagConfig" ("deviceId", uid, addr, "tagGroupId", "valueTypeId") VALUES ($1, $2, $3, $4, $5) RETURNING id
            """, deviceId, uid, addr, cat.Id, cat.DefaultValueType.Id);
        testDb.Exec("""INSERT INTO "tagData" (id, value) VALUES ($1, $2)""", id, value);
    }

    protected static T Eventually<T>(Func<T> probe, Func<T, bool> done)
    {
        // Sleeps 50 ms between probes; the deadline is checked after each probe, so at least one
        // probe always runs.
        for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(50))
        {
            var value = probe();
            if (done(value) || DateTime.UtcNow > until)
                return value;
        }
    }

    /// <summary>
    /// Each request expires one minute after it is sent and carries a fresh random sender node.
    /// </summary>
    protected long Request(string body) => testDb.Scalar<long>("""
        INSERT INTO "cmdRequest" (sent, expires, "senderApp", "senderNode", "receiverApp", request)
        VALUES (now(), now() + interval '1 minute', 'Test', $1, 'Hub', $2::jsonb) RETURNING id
        """, Guid.NewGuid(), body);

    /// <summary>The final answer to a request: "progress|progressText|response".</summary>
    protected string Answer(long requestId) => Eventually(() => testDb.Scalar<object>("""
        SELECT coalesce(max(progress || '|' || coalesce("progressText", '') || '|' || coalesce(response::text, '')), '')
        FROM "cmdResponse" WHERE "requestId" = $1 AND finished IS NOT NULL
        """, requestId).ToString()!, a => a.StartsWith("100|"));

    /// <summary>
    /// The hub is stopped before the database is disposed.
    /// </summary>
    public void Dispose()
    {
        Stop();
        testDb.Dispose();
    }
}

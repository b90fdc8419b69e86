using Galvotra.Db;
using Galvotra.Tags;
using Xunit;

namespace Galvotra.Tests;

/// <summary>The hub in-process on a fresh PostgreSQL database, with an internal-tags device as the source.</summary>
public sealed class HubTests : IDisposable
{
    static readonly Guid Node = Guid.Parse("5d0a9d3e-7c1b-4b7e-9f3a-2f6c1e8b4a10");
    const string Profile = """{"channelMapId":"m","channelMap":[{"name":"u1","deviceAddr":"u1","dataTypeName":"float","categoryName":"Cmd"}]}""";

    readonly TestDb testDb = new();
    readonly ManualResetEventSlim wannaExit = new();
    readonly int deviceId, uid;
    Task? run;

    public HubTests()
    {
        AppConfig.NodeGuid = Node;
        testDb.Open().Dispose();
        deviceId = testDb.Scalar<int>("""INSERT INTO device (uri, "modelId", "handledBy") VALUES ('pseudo://internal', 10, $1) RETURNING id""", Node);
        testDb.Exec("""INSERT INTO "deviceProfile" ("deviceId", contents) VALUES ($1, $2::json)""", deviceId, Profile);
        uid = testDb.Scalar<int>("INSERT INTO unit (name) VALUES ('U') RETURNING id");
    }

    Hub Start()
    {
        var hub = new Hub(new Database(TestDb.Host, TestDb.Port, testDb.Name, TestDb.Login, TestDb.Password), wannaExit);
        run = Task.Run(hub.Run);
        return hub;
    }

    void AddChannel(int no, string expr)
        => testDb.Exec("""INSERT INTO "unitChannel" (uid, "unitChannelNo", expr) VALUES ($1, $2, $3)""", uid, no, expr);

    /// <summary>A stored tag of channel 1 of the unit (a setting the hub restores into the live subtag).</summary>
    void StoreChannelSetting(TagCategory cat, string value)
    {
        int id = testDb.Scalar<int>("""
            INSERT INTO "tagConfig" ("deviceId", uid, addr, "tagGroupId", "valueTypeId") VALUES (0, $1, 'Ch 1', $2, $3) RETURNING id
            """, uid, cat.Id, cat.DefaultValueType.Id);
        testDb.Exec("""INSERT INTO "tagData" (id, value) VALUES ($1, $2)""", id, value);
    }

    static T Eventually<T>(Func<T> probe, Func<T, bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(50))
        {
            var value = probe();
            if (done(value) || DateTime.UtcNow > until)
                return value;
        }
    }

    Tag Input(Hub hub) => Eventually(() => hub.LookupTag(new TagKey(deviceId, 0, "Cmd MapAddr \"u1\"", TagCategory.Cmd)), t => t is not null)!;

    Tag? Channel(Hub hub, int no, TagCategory cat) => hub.LookupTag(new TagKey(0, uid, $"Ch {no}", cat));

    [Fact]
    public void ChannelsFollowTheirSourceInOrderAndReachTheDatabase()
    {
        AddChannel(2, "Ch 1 Cmd + 1");
        AddChannel(1, $"Dev {deviceId} Cmd MapAddr \"u1\" * 2");
        StoreChannelSetting(TagCategory.Archive, "true");
        var hub = Start();
        Assert.Equal(DriverState.Running, Eventually(() => hub.GetDriver(deviceId)?.State, s => s == DriverState.Running));

        Input(hub).SetValueFromUser(3f);
        Assert.Equal(7f, Eventually(() => Channel(hub, 2, TagCategory.Cmd)?.Value, v => Equals(v, 7f)));
        Assert.Equal("7", Eventually(() => testDb.Scalar<object>("""
            SELECT d.value FROM "tagData" d JOIN "tagConfig" c ON c.id = d.id WHERE c.uid = $1 AND c.addr = 'Ch 2' AND c."tagGroupId" = $2
            """, uid, TagCategory.Cmd.Id).ToString(), v => v == "7"));

        using var db = testDb.Open();
        var archive = Eventually(() => db.GetArchive(uid, 1, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1)),
            rows => rows.Any(r => r.Value == "6"));
        Assert.Contains(archive, r => r.Value == "6");
    }

    [Fact]
    public void ALimitCrossingSetsAndCalmsTheAlarm()
    {
        AddChannel(1, $"Dev {deviceId} Cmd MapAddr \"u1\" * 2");
        StoreChannelSetting(TagCategory.Limit1Hi, "10");
        StoreChannelSetting(TagCategory.Limit1IsAlarm, "true");
        StoreChannelSetting(TagCategory.CheckLim, "true");
        var hub = Start();
        var input = Input(hub);
        var alarm = Eventually(() => Channel(hub, 1, TagCategory.Alarm), t => t is not null)!;

        input.SetValueFromUser(6f);
        Assert.Equal(1L, Eventually(() => alarm.Value, v => Equals(v, 1L)));
        input.SetValueFromUser(1f);
        Assert.Equal(0L, Eventually(() => alarm.Value, v => Equals(v, 0L)));
    }

    long Request(string body) => testDb.Scalar<long>("""
        INSERT INTO "cmdRequest" (sent, expires, "senderApp", "senderNode", "receiverApp", request)
        VALUES (now(), now() + interval '1 minute', 'Test', $1, 'Hub', $2::jsonb) RETURNING id
        """, Guid.NewGuid(), body);

    /// <summary>The final answer to a request: "progress|progressText|response".</summary>
    string Answer(long requestId) => Eventually(() => testDb.Scalar<object>("""
        SELECT coalesce(max(progress || '|' || coalesce("progressText", '') || '|' || coalesce(response::text, '')), '')
        FROM "cmdResponse" WHERE "requestId" = $1 AND finished IS NOT NULL
        """, requestId).ToString()!, a => a.StartsWith("100|"));

    [Fact]
    public void RequestsInTheTableAreRoutedAndAnswered()
    {
        var hub = Start();
        var input = Input(hub);
        long write = Request($$$"""{"tagWriteRequest":{"tagAddr":"Dev {{{deviceId}}} Cmd MapAddr \"u1\"","value":"4.5"}}""");
        Assert.StartsWith("100||", Answer(write));
        Assert.Equal(4.5f, input.Value);

        Assert.Equal("100|unknown device 999|", Answer(Request("""{"rmsRequest":{"deviceId":999}}""")));
        Assert.Contains("read-only", Answer(Request($$$"""{"tagWriteRequest":{"tagAddr":"Dev {{{deviceId}}} Conn","value":"true"}}""")));
        Assert.Contains("unknown tag", Answer(Request($$$"""{"tagWriteRequest":{"tagAddr":"Dev {{{deviceId}}} Cmd MapAddr \"u9\"","value":"1"}}""")));
        long expired = testDb.Scalar<long>("""
            INSERT INTO "cmdRequest" (sent, expires, "senderApp", "senderNode", "receiverApp", request)
            VALUES (now(), now() - interval '1 minute', 'Test', $1, 'Hub', '{"rmsRequest":{"deviceId":1}}') RETURNING id
            """, Guid.NewGuid());
        Assert.Equal("100|request expired|", Answer(expired));
    }

    [Fact]
    public void RmsAndMeasurementOfAVkDeviceAreAnswered()
    {
        using var device = new VkDevice.VkController();
        int vk = testDb.Scalar<int>("""INSERT INTO device (uri, "modelId", "handledBy") VALUES ($1, 1, $2) RETURNING id""",
            $"vk://127.0.0.1:{device.Port}", Node);
        var hub = Start();
        Eventually(() => hub.GetDriver(vk)?.LastRms, r => r is not null);

        Assert.Contains("channelRms", Answer(Request($$$"""{"rmsRequest":{"deviceId":{{{vk}}}}}""")));
        long measurement = Request($$$"""
            {"measurementRequest":{"samplesRequests":[{"deviceId":{{{vk}}},"deviceChannelNo":1,"acsType":"Spectrum","acsId":1}]}}
            """);
        Assert.StartsWith("100|", Answer(measurement));
        Assert.Equal(1L, testDb.Scalar<long>("""SELECT count(*) FROM "measurementSamples" WHERE "deviceId" = $1""", vk));
    }

    public void Dispose()
    {
        wannaExit.Set();
        run?.Wait(TimeSpan.FromSeconds(20));
        testDb.Dispose();
    }
}

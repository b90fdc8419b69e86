using Galvotra.Db;
using Galvotra.Tags;
using Xunit;

namespace Galvotra.Tests;

/// <summary>The hub in-process on a fresh PostgreSQL database, with an internal-tags device as the source.</summary>
public sealed class HubTests : HubHarness
{
    /// <summary>
    /// Input finds this entry's tag by the address Cmd MapAddr "u1".
    /// </summary>
    const string Profile = """{"channelMapId":"m","channelMap":[{"name":"u1","deviceAddr":"u1","dataTypeName":"float","categoryName":"Cmd"}]}""";

    readonly int deviceId, uid;

    public HubTests()
    {
        deviceId = AddDevice(10, "pseudo://internal", Profile);
        uid = testDb.Scalar<int>("INSERT INTO unit (name) VALUES ('U') RETURNING id");
    }

    void AddChannel(int no, string expr) => AddChannel(uid, no, expr);

    /// <summary>
    /// Channel settings are stored under device 0 and the unit, at the main address Ch 1.
    /// </summary>
    void StoreChannelSetting(TagCategory cat, string value) => StoreTag(0, uid, "Ch 1", cat, value);

    /// <summary>
    /// The device tag appears only once the driver has built it, so the lookup is polled.
    /// </summary>
    Tag Input(Hub hub) => Eventually(() => hub.LookupTag(new TagKey(deviceId, 0, "Cmd MapAddr \"u1\"", TagCategory.Cmd)), t => t is not null)!;

    Tag? Channel(Hub hub, int no, TagCategory cat) => hub.LookupTag(new TagKey(0, uid, $"Ch {no}", cat));

    /// <summary>The value in tagData of channel no's main tag, once it is the one expected (or after the wait).</summary>
    string StoredValue(int no, string expected) => Eventually(() => testDb.Scalar<object>("""
        SELECT d.value FROM "tagData" d JOIN "tagConfig" c ON c.id = d.id WHERE c.uid = $1 AND c.addr = $2 AND c."tagGroupId" = $3
        """, uid, $"Ch {no}", TagCategory.Cmd.Id).ToString()!, v => v == expected);

    [Fact]
    public void ChannelsFollowTheirSourceInOrderAndReachTheDatabase()
    {
        // Ch 2 reads Ch 1, which is added after it, so evaluation must follow dependencies rather
        // than insertion order: input 3 gives Ch 1 = 6 and Ch 2 = 7.
        AddChannel(2, "Ch 1 Cmd + 1");
        AddChannel(1, $"Dev {deviceId} Cmd MapAddr \"u1\" * 2");
        // Only Ch 1 is archived, so the archive is expected to hold its value 6.
        StoreChannelSetting(TagCategory.Archive, "true");
        var hub = Start();
        Assert.Equal(DriverState.Running, Eventually(() => hub.GetDriver(deviceId)?.State, s => s == DriverState.Running));

        Input(hub).SetValueFromUser(3f);
        Assert.Equal(7f, Eventually(() => Channel(hub, 2, TagCategory.Cmd)?.Value, v => Equals(v, 7f)));
        Assert.Equal("7", StoredValue(2, "7"));

        using var db = testDb.Open();
        // The archive window runs from an hour before now to an hour after, so clock skew between
        // the test and the database does not matter.
        var archive = Eventually(() => db.GetArchive(uid, 1, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1)),
            rows => rows.Any(r => r.Value == "6"));
        Assert.Contains(archive, r => r.Value == "6");
    }

    [Fact]
    public void ALimitCrossingSetsAndCalmsTheAlarm()
    {
        AddChannel(1, $"Dev {deviceId} Cmd MapAddr \"u1\" * 2");
        // With Limit1Hi 10, input 6 gives 12 and raises the alarm to 1; input 1 gives 2 and brings
        // it back to 0.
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

    [Fact]
    public void AChannelsArchiveFlagWrittenByRequestArchivesItsValues()
    {
        AddChannel(1, $"Dev {deviceId} Cmd MapAddr \"u1\" * 2");
        var hub = Start();
        var input = Input(hub);
        // The [Archive] suffix addresses the channel's archive subtag. The answer "100||{}" means
        // progress 100, empty progress text and an empty JSON response.
        Assert.Equal("100||{}", Answer(Request($$$"""{"tagWriteRequest":{"tagAddr":"Unit {{{uid}}} Ch 1 Cmd [Archive]","value":"true"}}""")));
        Assert.Equal(true, Channel(hub, 1, TagCategory.Archive)?.Value);

        input.SetValueFromUser(3f);
        using var db = testDb.Open();
        Assert.Contains(Eventually(() => db.GetArchive(uid, 1, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1)),
            rows => rows.Any(r => r.Value == "6")), r => r.Value == "6");
    }

    [Fact]
    public void AChannelsOverrideWrittenByRequestAndClearedReachesItsTagData()
    {
        AddChannel(1, $"Dev {deviceId} Cmd MapAddr \"u1\" * 2");
        var hub = Start();
        Input(hub).SetValueFromUser(3f);
        Assert.Equal("6", StoredValue(1, "6"));
        // Override 5 replaces the stored value, and an empty override brings back the computed
        // value 6.
        Assert.Equal("100||{}", Answer(Request($$$"""{"tagWriteRequest":{"tagAddr":"Unit {{{uid}}} Ch 1 Cmd [Override]","value":"5"}}""")));
        Assert.Equal("5", StoredValue(1, "5"));
        Assert.Equal("100||{}", Answer(Request($$$"""{"tagWriteRequest":{"tagAddr":"Unit {{{uid}}} Ch 1 Cmd [Override]","value":""}}""")));
        Assert.Equal("6", StoredValue(1, "6"));
    }

    [Fact]
    public void ASubtagWrittenByRequestStaysInTheHubWhileItsMainTagReadsThePluginDevice()
    {
        // Both devices share one port: model 5 maps unit channel 1, which is fixed at 7, to
        // register 40001, and model 4 reads register 40001 as a float.
        var port = TestWait.FreePort();
        AddChannel(1, "7");
        AddDevice(5, $"mb.tcp://127.0.0.1:{port}", $$$"""
            {"channelMapId":"s","channelMap":[{"name":"s","deviceAddr":"uid={{{uid}}};unitChannel=1;h=40001;type=float","dataTypeName":"float","categoryName":"Val"}]}
            """);
        int client = AddDevice(4, $"mb.tcp://127.0.0.1:{port}", """
            {"channelMapId":"c","channelMap":[{"name":"c","deviceAddr":"h=40001;type=float","dataTypeName":"float","categoryName":"Val"}]}
            """);
        var hub = Start();
        var tag = Eventually(() => hub.LookupTag(new TagKey(client, 0, "Val MapAddr \"h=40001;type=float\"", TagCategory.Val)),
            t => Equals(t?.Value, 7f))!;
        // Writes the Limit1Hi subtag of the client's tag, which must not disturb the value the
        // main tag reads.
        Assert.Equal("100||{}", Answer(Request($$$"""
            {"tagWriteRequest":{"tagAddr":"Dev {{{client}}} Val MapAddr \"h=40001;type=float\" [Limit1Hi]","value":"123.5"}}
            """)));
        Thread.Sleep(1500);   // three polls of the register
        // After the polls, the main tag still reads 7 from the device.
        Assert.Equal(7f, tag.Value);
    }

    [Fact]
    public void AUnitDeletedWhileTheHubRunsHasNoTagsAfterTheResync()
    {
        AddChannel(1, "5 + 1");
        var hub = Start();
        Assert.Equal(6L, Eventually(() => Channel(hub, 1, TagCategory.Val)?.Value, v => Equals(v, 6L)));
        // The unit is soft-deleted by setting deletedAt; its row stays.
        testDb.Exec("""UPDATE unit SET "deletedAt" = now() WHERE id = $1""", uid);
        // The hub syncs again when its listening connection comes back.
        testDb.Scalar<object>("SELECT count(pg_terminate_backend(pid)) FROM pg_stat_activity WHERE datname = $1 AND query LIKE 'LISTEN%'", testDb.Name);
        // Limit1Hi is one of the channel's subtags, and it must vanish after the resync.
        Assert.Null(Eventually(() => Channel(hub, 1, TagCategory.Limit1Hi), t => t is null));
    }

    [Fact]
    public void AStoredValueOfAnotherTypeIsConvertedAndOneThatDoesNotFitStopsNoDevice()
    {
        AddChannel(1, "7");
        StoreChannelSetting(TagCategory.Limit1Hi, "10");
        // Channel "7" is an integer, so Limit1Hi "10" converts to 10L while "2.5" does not fit;
        // the device must still reach Running.
        StoreChannelSetting(TagCategory.Limit2Hi, "2.5");
        var hub = Start();
        Assert.Equal(DriverState.Running, Eventually(() => hub.GetDriver(deviceId)?.State, s => s == DriverState.Running));
        Assert.Equal(10L, Channel(hub, 1, TagCategory.Limit1Hi)?.Value);
    }

    [Fact]
    public void RequestsInTheTableAreRoutedAndAnswered()
    {
        var hub = Start();
        var input = Input(hub);
        long write = Request($$$"""{"tagWriteRequest":{"tagAddr":"Dev {{{deviceId}}} Cmd MapAddr \"u1\"","value":"4.5"}}""");
        Assert.StartsWith("100||", Answer(write));
        Assert.Equal(4.5f, input.Value);

        // An unknown device is answered with progress 100 and the error as progress text.
        Assert.Equal("100|unknown device 999|", Answer(Request("""{"rmsRequest":{"deviceId":999}}""")));
        Assert.Contains("read-only", Answer(Request($$$"""{"tagWriteRequest":{"tagAddr":"Dev {{{deviceId}}} Conn","value":"true"}}""")));
        Assert.Contains("unknown tag", Answer(Request($$$"""{"tagWriteRequest":{"tagAddr":"Dev {{{deviceId}}} Cmd MapAddr \"u9\"","value":"1"}}""")));
        // The request has already expired when it is inserted, so it is answered only with
        // "request expired".
        long expired = testDb.Scalar<long>("""
            INSERT INTO "cmdRequest" (sent, expires, "senderApp", "senderNode", "receiverApp", request)
            VALUES (now(), now() - interval '1 minute', 'Test', $1, 'Hub', '{"rmsRequest":{"deviceId":1}}') RETURNING id
            """, Guid.NewGuid());
        Assert.Equal("100|request expired|", Answer(expired));
    }

    [Fact]
    public void RmsAndMeasurementOfAVkDeviceAreAnswered()
    {
        // The simulated device listens on a local port and is disposed when the test ends.
        using var device = new VkDevice.VkController();
        int vk = testDb.Scalar<int>("""INSERT INTO device (uri, "modelId", "handledBy") VALUES ($1, 1, $2) RETURNING id""",
            $"vk://127.0.0.1:{device.Port}", Node);
        var hub = Start();
        // Waiting for a first RMS reading makes sure the driver is talking to the device before
        // any request is sent.
        Eventually(() => hub.GetDriver(vk)?.LastRms, r => r is not null);

        Assert.Contains("channelRms", Answer(Request($$$"""{"rmsRequest":{"deviceId":{{{vk}}}}}""")));
        long measurement = Request($$$"""
            {"measurementRequest":{"samplesRequests":[{"deviceId":{{{vk}}},"deviceChannelNo":1,"acsType":"Spectrum","acsId":1}]}}
            """);
        Assert.StartsWith("100|", Answer(measurement));
        // One samples request stores exactly one samples row.
        Assert.Equal(1L, testDb.Scalar<long>("""SELECT count(*) FROM "measurementSamples" WHERE "deviceId" = $1""", vk));

        // A part the device refuses (no spectrum 99) is answered with its error, which the samples of the other part keep.
        long refused = Request($$$"""
            {"measurementRequest":{"samplesRequests":[{"deviceId":{{{vk}}},"deviceChannelNo":1,"acsType":"Spectrum","acsId":1},
              {"deviceId":{{{vk}}},"deviceChannelNo":1,"acsType":"Spectrum","acsId":99}]}}
            """);
        // The accepted half of the mixed request adds the second row.
        Eventually(() => testDb.Scalar<long>("""SELECT count(*) FROM "measurementSamples" WHERE "deviceId" = $1""", vk), n => n == 2);
        Thread.Sleep(500);
        // The refused spectrum id appears in the answer.
        Assert.Contains("99", Answer(refused));
    }
}

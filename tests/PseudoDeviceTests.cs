using System.Text.Json;
using Galvotra.Tags;
using Xunit;

namespace Galvotra.Tests;

/// <summary>
/// The pseudo devices (models 7–10) run by the hub over unit channels fed from an internal-tags device, their
/// settings restored from stored tags and their commands taken from the request table.
/// </summary>
public sealed class PseudoDeviceTests : HubHarness
{
    /// <summary>
    /// A unit of its own for each test; its channels are added per test.
    /// </summary>
    readonly int uid;

    public PseudoDeviceTests() => uid = testDb.Scalar<int>("INSERT INTO unit (name) VALUES ('U') RETURNING id");

    /// <summary>
    /// With no channels the map is empty.
    /// </summary>
    static string Profile(params string[] channels) => $$"""{"channelMapId":"m","channelMap":[{{string.Join(",", channels)}}]}""";

    static string Rule(string name, string deviceAddr, string type, string cat = "Cmd")
        => JsonSerializer.Serialize(new { name, deviceAddr, dataTypeName = type, categoryName = cat });

    /// <summary>An input of a pseudo device reading channel <paramref name="no"/> of the unit.</summary>
    string In(string name, int no, string type) => Rule(name, $"dir=in;uid={uid};channel={no}", type);

    /// <summary>
    /// An internal-tags device with the given float tags (category Cmd), each the source of one unit channel, in order:
    /// the tag itself, or with <paramref name="test"/> after it (" > 1" makes a bool channel).
    /// </summary>
    int AddSources(string test, params string[] names)
    {
        // Model 10 is the internal-tags device; each tag's deviceAddr is its name.
        int id = AddDevice(10, "pseudo://internal", Profile([.. names.Select(n => Rule(n, n, "float"))]));
        for (int i = 0; i < names.Length; i++)
            AddChannel(uid, i + 1, $"Dev {id} Cmd MapAddr \"{names[i]}\"{test}");
        return id;
    }

    static Tag Tag(Hub hub, int deviceId, string addr, TagCategory cat)
        => Eventually(() => hub.LookupTag(new TagKey(deviceId, 0, addr, cat)), t => t is not null)!;

    static Tag Source(Hub hub, int deviceId, string name) => Tag(hub, deviceId, $"Cmd MapAddr \"{name}\"", TagCategory.Cmd);

    static object? Await(Tag tag, object expected) => Eventually(() => tag.Value, v => Equals(v, expected));

    [Fact]
    public void AggregatorCombinesTwoChannelsInAnyAndAndModes()
    {
        // With " > 1", 2 gives true and 0 gives false.
        int src = AddSources(" > 1", "a", "b");
        int aggr = AddDevice(7, "pseudo://aggregator", Profile(In("a", 1, "bool"), In("b", 2, "bool"),
            Rule("any", "any", "bool", "Val"), Rule("and", "and", "bool", "Val")));
        // The AggrTag setting holds the formula over the inputs' names.
        StoreTag(aggr, 0, "Val MapAddr \"any\"", TagCategory.AggrTag, "Any a b");
        StoreTag(aggr, 0, "Val MapAddr \"and\"", TagCategory.AggrTag, "And a b");
        var hub = Start();
        var (a, b) = (Source(hub, src, "a"), Source(hub, src, "b"));
        var any = Tag(hub, aggr, "Val MapAddr \"any\"", TagCategory.Val);
        var and = Tag(hub, aggr, "Val MapAddr \"and\"", TagCategory.Val);

        a.SetValueFromUser(2f);
        b.SetValueFromUser(0f);
        // a = 2 is true and b = 0 is false, so any is true and and is false.
        Assert.Equal(true, Await(any, true));
        Assert.Equal(false, Await(and, false));
        b.SetValueFromUser(2f);
        Assert.Equal(true, Await(and, true));
        a.SetValueFromUser(0f);
        b.SetValueFromUser(0f);
        Assert.Equal(false, Await(any, false));
        Assert.Equal(false, and.Value);
    }

    [Fact]
    public void AggregatorBelowItsLowAlarmLimitIsALowAlarm()
    {
        int src = AddSources("", "x");
        int aggr = AddDevice(7, "pseudo://aggregator", Profile(In("x", 1, "float"), Rule("f", "f", "float", "Val")));
        const string addr = "Val MapAddr \"f\"";
        StoreTag(aggr, 0, addr, TagCategory.AggrTag, "Any x");
        StoreTag(aggr, 0, addr, TagCategory.Limit2Lo, "3");
        StoreTag(aggr, 0, addr, TagCategory.Limit2IsAlarm, "true");
        var hub = Start();
        var x = Source(hub, src, "x");
        // Waiting for the restored settings first, so the limit applies to the values that follow.
        Await(Tag(hub, aggr, addr, TagCategory.Limit2IsAlarm), true);   // the stored settings are in

        x.SetValueFromUser(2f);
        // Seen at 2 first, so 1 is a fresh drop below the limit of 3.
        Await(Tag(hub, aggr, addr, TagCategory.Val), 2f);
        x.SetValueFromUser(1f);
        Assert.Equal("Alarm -2 (1.00 | 3.00)", Await(Tag(hub, aggr, addr, TagCategory.Info), "Alarm -2 (1.00 | 3.00)"));
        Assert.Equal(0xC001L, Await(Tag(hub, aggr, addr, TagCategory.Quality), 0xC001L));   // Good, limit Low
    }

    [Fact]
    public void UnitStatCountsAStartAndTheRunTime()
    {
        int src = AddSources(" > 1", "run");
        int stat = AddDevice(8, "pseudo://unitstat", Profile(In("p", 1, "bool"), Rule("pump", "pump", "bool", "Val")));
        const string addr = "Val MapAddr \"pump\"";
        StoreTag(stat, 0, addr, TagCategory.AggrTag, "p");
        var hub = Start();
        var run = Source(hub, src, "run");
        var pump = Tag(hub, stat, addr, TagCategory.Val);
        var starts = Tag(hub, stat, addr, TagCategory.WorkStarts);
        var hours = Tag(hub, stat, addr, TagCategory.WorkHours);

        run.SetValueFromUser(2f);
        Assert.Equal(true, Await(pump, true));
        var on = System.Diagnostics.Stopwatch.StartNew();
        Assert.Equal(1L, Await(starts, 1L));
        Thread.Sleep(2500);
        run.SetValueFromUser(0f);
        Assert.Equal(false, Await(pump, false));
        on.Stop();
        Thread.Sleep(1200);
        // WorkHours counts hours; * 3600 gives seconds.
        var seconds = (float)hours.Value! * 3600;
        // A second reading after more time off must equal the first: the count stops with the
        // output.
        Thread.Sleep(1200);
        // The run time counted is the time the output was on (a loaded machine makes that longer than 2.5 s).
        Assert.InRange(seconds, 1.5f, (float)on.Elapsed.TotalSeconds + 1.5f);
        Assert.Equal(seconds, (float)hours.Value! * 3600);
        Assert.Equal(1L, starts.Value);
        // The start count is stored as the tag data of the WorkStarts category.
        Assert.Equal("1", Eventually(() => testDb.Scalar<object>("""
            SELECT d.value FROM "tagData" d JOIN "tagConfig" c ON c.id = d.id WHERE c."deviceId" = $1 AND c."tagGroupId" = $2
            """, stat, TagCategory.WorkStarts.Id)?.ToString(), v => v == "1"));
    }

    [Fact]
    public void UnitStatCountsAStartOfAnAnalogInputAboveTheLimitWrittenByRequest()
    {
        int src = AddSources("", "p");
        int stat = AddDevice(8, "pseudo://unitstat", Profile(In("p", 1, "float"), Rule("pump", "pump", "bool", "Val")));
        const string addr = "Val MapAddr \"pump\"";
        StoreTag(stat, 0, addr, TagCategory.AggrTag, "p");
        var hub = Start();
        var starts = Tag(hub, stat, addr, TagCategory.WorkStarts);
        // Sets the pump's Limit2Hi to 5 by request; an analog input of 8 above it counts as a
        // start.
        Assert.Equal("100||{}", Answer(Request($$$"""{"tagWriteRequest":{"tagAddr":"Dev {{{stat}}} Val MapAddr \"pump\" [Limit2Hi]","value":"5"}}""")));

        Source(hub, src, "p").SetValueFromUser(8f);
        Assert.Equal(1L, Await(starts, 1L));
    }

    [Fact]
    public void LiveTrendGivesTheDifferenceFromTheSampleBefore()
    {
        int src = AddSources("", "x");
        int trend = AddDevice(9, "pseudo://trend", Profile(In("src", 1, "float"), Rule("t", "t", "float", "Val")));
        const string addr = "Val MapAddr \"t\"";
        // Difference to one sample before.
        StoreTag(trend, 0, addr, TagCategory.TrendSamplBack, "1");
        var hub = Start();
        var x = Source(hub, src, "x");
        var t = Tag(hub, trend, addr, TagCategory.Val);
        var info = Tag(hub, trend, addr, TagCategory.Info);

        x.SetValueFromUser(1f);
        // With a single sample, only the info text is set.
        Eventually(() => info.Value, v => v is "Недостаточно отсчётов");
        x.SetValueFromUser(4f);
        // 4 − 1.
        Assert.Equal(3f, Await(t, 3f));
        Thread.Sleep(1500); // the stored value and the recompute ticks bring no new sample
        Assert.Equal(3f, t.Value);
        Assert.Equal("src: 4-1", info.Value);
        x.SetValueFromUser(2.5f);
        // 2.5 − 4.
        Assert.Equal(-1.5f, Await(t, -1.5f));
        // A reset (of a latch) writes the neutral value of the difference.
        Assert.Equal("100||{}", Answer(Request($$$"""{"tagWriteRequest":{"tagAddr":"Dev {{{trend}}} Val MapAddr \"t\" [TrendReset]","value":"true"}}""")));
        Assert.Equal(0f, Await(t, 0f));
    }

    [Fact]
    public void ArchiveTrendRequestIsAnsweredWithAtMostTheAskedCount()
    {
        AddDevice(9, "pseudo://trend", Profile());
        // 100 samples a second apart, valued 0..99, from a time on the 100 s grid
        var t0 = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 100 * 100 - 1000);
        testDb.Exec("""
            INSERT INTO archive (uid, "unitChannelNo", ts, value, quality)
            SELECT $1, 1, $2 + i * interval '1 second', i::text, 0 FROM generate_series(0, 99) i
            """, uid, t0.UtcDateTime);
        Start();

        JsonElement Trend(int count, int years = 0)
        {
            var answer = Answer(Request($$$"""
                {"trendRequest":{"uid":{{{uid}}},"unitChannelNo":[1],"ts":{"start":"{{{t0.AddYears(-years):O}}}","end":"{{{t0.AddSeconds(99):O}}}"},"count":{{{count}}}}}
                """));
            Assert.StartsWith("100||", answer);
            // The body starts at the first brace after the "100||" prefix.
            return JsonDocument.Parse(answer[(answer.IndexOf('{'))..]).RootElement;
        }

        var tens = Trend(10);
        Assert.Equal(1, tens.GetProperty("unitChannelNo").GetInt32());
        var data = tens.GetProperty("data").EnumerateArray().ToArray();
        Assert.Equal(10, data.Length);
        for (int k = 0; k < data.Length; k++)
        {
            // Ten intervals of 10 s from t0.
            Assert.Equal(t0.AddSeconds(10 * k), data[k].GetProperty("start").GetDateTimeOffset());
            double min = double.Parse(data[k].GetProperty("min").GetString()!), max = double.Parse(data[k].GetProperty("max").GetString()!);
            double avg = double.Parse(data[k].GetProperty("avg").GetString()!);
            // Interval k holds the values 10k..10k+9, e.g. k = 2 gives 20..29 and an average of
            // 24.5.
            Assert.Equal(10 * k + 4.5, avg);
            Assert.True(min <= avg && avg <= max);
        }

        var few = Trend(3).GetProperty("data").EnumerateArray().ToArray();
        Assert.InRange(few.Length, 1, 3);
        // 49.5 is the mean of all 100 values, so the first interval holds every sample.
        Assert.Equal("49.5", few[0].GetProperty("avg").GetString());
        // Ten years in ten intervals are read an interval at a time, and answered at once.
        Assert.Equal("49.5", Trend(10, years: 10).GetProperty("data").EnumerateArray().Last().GetProperty("avg").GetString());
    }

    [Fact]
    public void InternalTagIsWrittenByRequestAndReadBack()
    {
        int src = AddSources("", "u1");
        var hub = Start();
        Source(hub, src, "u1");
        Assert.StartsWith("100||", Answer(Request($$$"""{"tagWriteRequest":{"tagAddr":"Dev {{{src}}} Cmd MapAddr \"u1\"","value":"4.5"}}""")));
        Assert.Equal(4.5f, Source(hub, src, "u1").Value);
        // The unit channel has no test, so it follows the tag at 4.5.
        Assert.Equal(4.5f, Eventually(() => hub.LookupTag(new TagKey(0, uid, "Ch 1", TagCategory.Cmd))?.Value, v => Equals(v, 4.5f)));
        Assert.Equal("4.5", Eventually(() => testDb.Scalar<object>("""
            SELECT d.value FROM "tagData" d JOIN "tagConfig" c ON c.id = d.id WHERE c."deviceId" = $1 AND c."tagGroupId" = $2
            """, src, TagCategory.Cmd.Id)?.ToString(), v => v == "4.5"));

        // After a restart the value comes back from the database.
        Stop();
        hub = Start();
        Assert.Equal(4.5f, Await(Source(hub, src, "u1"), 4.5f));
    }

    [Fact]
    public void ProfileWithAnUnknownDirectionIsReportedInvalid()
    {
        // A direction the pseudo devices do not know.
        int aggr = AddDevice(7, "pseudo://aggregator", Profile(Rule("a", $"dir=sideways;uid={uid};channel=1", "bool")));
        var hub = Start();
        var error = Eventually(() => testDb.Scalar<object>("""SELECT string_agg(text, ' ') FROM "deviceError" WHERE "deviceId" = $1""", aggr) as string,
            e => e is not null);
        Assert.Contains("sideways", error);
        var driver = Eventually(() => hub.GetDriver(aggr), d => d is not null)!;
        // The invalid profile is not applied, so no mapped tags exist.
        Assert.Null(driver.Profile);
        Assert.DoesNotContain(driver.Tags.Items, t => t.Addr.Contains("MapAddr"));
    }
}

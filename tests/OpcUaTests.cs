/*
 * Tests the OPC UA server and client plugins by running them as separate dotnet processes through
 * Plugin, which writes JSON request lines to stdin and matches JSON lines from stdout by id or by
 * content. It also runs OpcUaServerDriver and OpcUaDriver in process against each other on free
 * loopback ports, covering mapped tags, browsed tags and a client with credentials. The remaining
 * tests check how OPC UA status codes map to OPC DA quality words and that TagStatus, TagQuality
 * and OpcDaStatus agree in both codes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DynamicData;
using Galvotra.Opc;
using Galvotra.Tags;
using Xunit;
using static Galvotra.Tests.TestWait;

namespace Galvotra.Tests;

public class OpcUaTests
{
    /// <summary>A plugin program run as the hub runs it: JSON lines on stdin and stdout.</summary>
    sealed class Plugin : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Parsed stdout lines not yet consumed; the output reader thread adds to the list and Next
        /// removes from it, both under a lock on the list.
        /// </summary>
        readonly List<JsonElement> received = [];
        /// <summary>
        /// Gives each request a distinct id (r1, r2, …) so that its reply can be picked out by id.
        /// </summary>
        int nextId;

        public Plugin(string program, string? uri, string? timeZone = null)
        {
            // Runs program.dll under dotnet; the URI, when given, is its only argument.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            if (uri is not null)
                psi.ArgumentList.Add(uri);
            if (timeZone is not null)
                psi.Environment["TZ"] = timeZone;
            process = Process.Start(psi)!;
            process.OutputDataReceived += (_, e) =>
            {
                // Each stdout line is parsed as one JSON document.
                if (e.Data is { } line)
                    lock (received) received.Add(JsonDocument.Parse(line).RootElement);
            };
            process.BeginOutputReadLine();
            // Stderr is read and discarded so the plugin cannot block on a full pipe.
            process.BeginErrorReadLine();
        }

        public int Exit()
        {
            // Fails the test if the plugin has not exited within 30 seconds.
            Assert.True(process.WaitForExit(30_000));
            return process.ExitCode;
        }

        public async Task<JsonElement> Next(Func<JsonElement, bool> match)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms for up to 20 seconds; a matching message is removed so no later
            // call returns it again, while messages that match nothing stay queued for later
            // calls.
            while (watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                lock (received)
                    if (received.FirstOrDefault(match) is { ValueKind: JsonValueKind.Object } found)
                    {
                        received.Remove(found);
                        return found;
                    }
                await Task.Delay(20);
            }
            throw new TimeoutException("no matching message from the plugin");
        }

        /// <summary>Sends a request and returns the reply's body; the reply must be named okOp.</summary>
        public async Task<JsonElement> Request(string op, object? body = null, string okOp = "OK")
        {
            var id = $"r{++nextId}";
            process.StandardInput.WriteLine(JsonSerializer.Serialize(new { id, op, body }, Json.Options));
            // Accepts only a message whose id is a string equal to this request's id.
            var reply = await Next(f => f.GetProperty("id").ValueKind == JsonValueKind.String && f.GetProperty("id").GetString() == id);
            // When the op differs, the whole reply becomes the assertion message, so an error
            // reply is visible.
            Assert.True(reply.GetProperty("op").GetString() == okOp, reply.ToString());
            return reply.GetProperty("body");
        }

        public void Dispose()
        {
            // Closing stdin lets the plugin end by itself; it is killed only if it has not exited
            // within 5 seconds.
            process.StandardInput.Close();
            if (!process.WaitForExit(5_000))
                process.Kill();
            process.Dispose();
        }
    }


    [Fact]
    public async Task ClientListsReadsWritesAndSubscribesNodesOfTheServer()
    {
        var uri = $"opc.tcp://127.0.0.1:{FreePort()}";
        using var server = new Plugin("Galvotra.Opc.Ua.Server", uri);
        // The server exports unit channels 1 and 2 as Pump and Fan, and the listings below expect
        // Value, LastUpdate and Flags under each: six nodes in all.
        await server.Request("Subscription", new SubscriptionRequest(["uid=1;unitChannel=1;ns=2;s=Pump", "uid=1;unitChannel=2;ns=2;s=Fan"]));
        await server.Request("WriteTag", new WriteTagRequest("ns=2;s=Pump.Value", 1.5));
        await server.Request("WriteTag", new WriteTagRequest("ns=2;s=Pump.LastUpdate", 1000u));

        // East of UTC: a variable without a source timestamp (Fan's) must not break the listing.
        using var client = new Plugin("Galvotra.Opc.Ua.Client", uri, "Asia/Tokyo");
        // The first page must carry a continuation token, and the page fetched with it must end
        // the listing with a null token; together the two pages hold all six node ids.
        var page1 = await client.Request("ListTags", new ListTagsRequest(null!, PageSize: 2), "ListTags");
        var token = page1.GetProperty("nextContinuationToken").GetString();
        Assert.NotNull(token);
        var page2 = await client.Request("ListTags", new ListTagsRequest(token!, PageSize: 2), "ListTags");
        Assert.Equal(JsonValueKind.Null, page2.GetProperty("nextContinuationToken").ValueKind);
        var listed = page1.GetProperty("items").EnumerateArray().Concat(page2.GetProperty("items").EnumerateArray()).Select(i => i.GetProperty("nodeId").GetString()).ToHashSet();
        Assert.Equal(["ns=2;s=Pump.Value", "ns=2;s=Pump.LastUpdate", "ns=2;s=Pump.Flags", "ns=2;s=Fan.Value", "ns=2;s=Fan.LastUpdate", "ns=2;s=Fan.Flags"], listed);

        // ListTagsRequest.All returns every node in one reply, keyed here by node id.
        var all = (await client.Request("ListTags", ListTagsRequest.All, "ListTags")).GetProperty("items").EnumerateArray().ToDictionary(i => i.GetProperty("nodeId").GetString()!);
        Assert.Equal(6, all.Count);
        Assert.Equal(1.5, all["ns=2;s=Pump.Value"].GetProperty("value").GetDouble());
        Assert.Equal("UInt32", all["ns=2;s=Pump.LastUpdate"].GetProperty("dataType").GetString());
        Assert.Equal("Pump", all["ns=2;s=Pump.Value"].GetProperty("parent").GetProperty("browseName").GetString());

        // The LastUpdate value of 1000 written on the server is read back through the client.
        Assert.Equal(1000, (await client.Request("ReadTag", new ReadTagRequest("ns=2;s=Pump.LastUpdate"), "ReadTag")).GetProperty("value").GetInt32());

        // A value the client writes arrives as JSON and is stored with the node's type (UInt16).
        await client.Request("WriteTag", new WriteTagRequest("ns=2;s=Fan.Flags", 7));
        // Maps the name fan-flags to the Fan.Flags node, after which ReadTag accepts that name in
        // place of the node id.
        await client.Request("Mapping", new MappingRequest([new UaMapDef("fan-flags", "ns=2;s=Fan.Flags")]));
        Assert.Equal(7, (await client.Request("ReadTag", new ReadTagRequest("fan-flags"), "ReadTag")).GetProperty("value").GetInt32());
        Assert.Equal(JsonValueKind.String, (await client.Request("Status")).GetProperty("statusMessage").ValueKind);

        // Matches a TagUpdate for Pump.Value that carries exactly the given value.
        static Func<JsonElement, bool> Update(double value) => f => f.GetProperty("op").GetString() == "TagUpdate"
            && f.GetProperty("body").GetProperty("nodeId").GetString() == "ns=2;s=Pump.Value" && f.GetProperty("body").GetProperty("value").GetDouble() == value;
        await client.Request("Subscription", new SubscriptionRequest(["ns=2;s=Pump.Value"]));
        // The subscription first delivers the current 1.5; the server's write of 2.5 must then
        // arrive as a further update with quality 0.
        await client.Next(Update(1.5));
        await server.Request("WriteTag", new WriteTagRequest("ns=2;s=Pump.Value", 2.5));
        var update = await client.Next(Update(2.5));
        Assert.Equal(0u, update.GetProperty("body").GetProperty("quality").GetUInt32());
    }

    /// <summary>
    /// Waits up to 20 seconds for the condition and names what in the failure.
    /// </summary>
    static Task Until(Func<bool> condition, string what) => TestWait.Until(condition, what, 20);

    /// <summary>
    /// Builds a one-entry channel map named Pump in category Val with the given device address,
    /// which is a unit-channel export for the server device and a node id for a client.
    /// </summary>
    static JsonElement Profile(string deviceAddr) => JsonDocument.Parse(
        $$"""{"channelMapId":"m","channelMap":[{"name":"Pump","deviceAddr":"{{deviceAddr}}","dataTypeName":"float","categoryName":"Val"}]}""").RootElement;

    /// <summary>
    /// Null while the driver has no tag at addr.
    /// </summary>
    static object? Value(DeviceDriver driver, string addr) => driver.Tags.Items.FirstOrDefault(t => t.Addr == addr)?.Value;

    [Fact]
    public async Task ServerDeviceExportsAUnitChannelThatClientDevicesRead()
    {
        var uri = new Uri($"opc.tcp://127.0.0.1:{FreePort()}");
        // The server device exports the value of this source's tag, so setting source.Tag.Value
        // drives what the clients read.
        var source = new UnitChannelSource();
        source.Tag.Value = 1.5f;
        // A short restart interval keeps retries well within the 20-second waits.
        using var server = new OpcUaServerDriver(1, uri, source) { RestartInterval = TimeSpan.FromMilliseconds(200) };
        server.LoadProfileFromJson(Profile("uid=1;unitChannel=1;ns=2;s=Pump"));
        server.Kick();
        // The server is polled until Running before any client is started against it.
        await Until(() => server.State == DriverState.Running, "the server device to run");

        using var client = new OpcUaDriver(2, uri) { RestartInterval = TimeSpan.FromMilliseconds(200) };
        client.LoadProfileFromJson(Profile("ns=2;s=Pump.Value"));
        client.Kick();
        // Mapped tags are addressed as category Val plus MapAddr with the profile's device
        // address.
        await Until(() => Equals(Value(client, "Val MapAddr \"ns=2;s=Pump.Value\""), 1.5f), "the exported value");
        source.Tag.Value = 2.5f;
        await Until(() => Equals(Value(client, "Val MapAddr \"ns=2;s=Pump.Value\""), 2.5f), "the changed value");

        // Without a channel map the device takes the server's variables as its tags and runs.
        using var browsing = new OpcUaDriver(3, uri) { RestartInterval = TimeSpan.FromMilliseconds(200) };
        // No profile is loaded, so the tags are addressed by plain node ids.
        browsing.Kick();
        await Until(() => browsing.State == DriverState.Running && Equals(Value(browsing, "ns=2;s=Pump.Value"), 2.5f), "the listed tags");
        source.Tag.Value = 3.5f;
        await Until(() => Equals(Value(browsing, "ns=2;s=Pump.Value"), 3.5f), "a subscribed listed tag");

        // Credentials in the URI need a secured endpoint; the server offers only None, so the client
        // exits instead of signing in over it, and reads nothing.
        using var signingIn = new OpcUaDriver(4, new Uri($"opc.tcp://user:pw@127.0.0.1:{uri.Port}")) { RestartInterval = TimeSpan.FromMilliseconds(200) };
        // DeviceError is raised on another thread, so the list is locked both when adding and when
        // polling.
        var errors = new List<DeviceError>();
        signingIn.DeviceError += (_, e) => { lock (errors) errors.Add(e.Error); };
        signingIn.LoadProfileFromJson(Profile("ns=2;s=Pump.Value"));
        signingIn.Kick();
        await Until(() => { lock (errors) return errors.Count > 0; }, "the client to exit");
        // The client with credentials never got a value for the mapped tag.
        Assert.Null(Value(signingIn, "Val MapAddr \"ns=2;s=Pump.Value\""));
    }

    [Fact]
    public void ClientWithoutUriExits2()
    {
        using var client = new Plugin("Galvotra.Opc.Ua.Client", null);
        Assert.Equal(2, client.Exit());
    }

    [Theory]
    [InlineData(0x00000000u, 0xC000)] // Good
    [InlineData(0x40000000u, 0x4000)] // Uncertain
    [InlineData(0x80000000u, 0x0000)] // Bad
    [InlineData(0x00300000u, 0xC003)] // GoodClamped: limit constant
    [InlineData(0x00960000u, 0xD800)] // GoodLocalOverride
    [InlineData(0x002D0000u, 0xC000)] // another Good code: plain Good
    [InlineData(0x40900000u, 0x4400)] // UncertainLastUsableValue
    [InlineData(0x40940000u, 0x5400)] // UncertainEngineeringUnitsExceeded
    [InlineData(0x808A0000u, 0x0800)] // BadNotConnected
    [InlineData(0x80320000u, 0x2000)] // BadWaitingForInitialData
    [InlineData(0x800A0000u, 0x0000)] // BadTimeout: plain Bad
    public void QualityMapperGivesTheDaWordOfTagStatus(uint ua, int da)
    {
        // Each UA status must give the expected DA word, and the TagQuality derived from either
        // code must be the same.
        Assert.Equal((ushort)da, OpcQualityMapper.UaStatusToDaQualityWord(ua));
        Assert.Equal(TagQuality.FromUa(ua), TagQuality.FromDa((ushort)da));
    }

    [Fact]
    public void QualitiesAgreeInBothCodes()
    {
        // A TagStatus built from UA code 0 carries the same DA status as TagStatus.Good.
        Assert.Equal(TagStatus.Good.DaStatus, TagStatus.FromUa(0).DaStatus);
        Assert.Equal(TagStatus.Bad.DaStatus, TagQuality.Bad.Da);
        Assert.Equal(TagStatus.Uncertain.DaStatus, TagQuality.Uncertain.Da);
        Assert.Equal(OpcDaStatus.Good, (OpcDaStatus)TagStatus.FromUa(0));
        Assert.Equal(TagQuality.Good, OpcDaStatus.Good.ToQuality());
        // The ClampDirection argument sets the limit bits of the DA word, which TagStatus reads
        // back as OpcLimitState.Low.
        Assert.Equal(OpcLimitState.Low, new TagStatus(0x00300000, OpcQualityMapper.UaStatusToDaQualityWord(0x00300000, OpcQualityMapper.ClampDirection.Low)).Limit);
        // A status sent as JSON keeps its quality.
        Assert.Equal(TagQuality.Bad, JsonSerializer.Deserialize<TagStatus>(JsonSerializer.Serialize(TagStatus.NotConnected)).Quality);
    }
}

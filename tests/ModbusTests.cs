using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using DynamicData;
using Galvotra.Modbus;
using Galvotra.Tags;
using Xunit;
using static Galvotra.Tests.TestWait;

namespace Galvotra.Tests;

/// <summary>MbDriver (with Galvotra.Modbus.Client) against Galvotra.Modbus.Server on a loopback port.</summary>
public class ModbusTests
{
    const string Float = "h=40001;type=float", Int = "hr:40005", Coil = "c=3", UInt32 = "h=40010;type=uint32";

    static string Map(params string[] deviceAddrs) => JsonSerializer.Serialize(new
    {
        ChannelMapId = "m1",
        ChannelMap = deviceAddrs.Select((a, i) => new
        {
            Name = $"C{i}",
            DeviceAddr = a,
            DataTypeName = a == Coil ? "bool" : a is Int or UInt32 ? "int" : "float",
            CategoryName = "Val",
        }),
    });

    /// <summary>A plugin program beside the tests, spoken to as the hub does: one JSON line each way.</summary>
    sealed class Plugin : IDisposable
    {
        readonly Process process;
        readonly Channel<JsonElement> replies = Channel.CreateUnbounded<JsonElement>();
        readonly Channel<JsonElement> pushes = Channel.CreateUnbounded<JsonElement>();
        int nextId;

        public Plugin(string name, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, name))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in args)
                start.ArgumentList.Add(a);
            process = Process.Start(start)!;
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            _ = Task.Run(async () =>
            {
                while (await process.StandardOutput.ReadLineAsync() is { } line)
                {
                    var frame = JsonDocument.Parse(line).RootElement;
                    (frame.GetProperty("id").ValueKind == JsonValueKind.Null ? pushes : replies).Writer.TryWrite(frame);
                }
            });
        }

        /// <summary>Sends a request and returns the reply frame {id, op, body}.</summary>
        public async Task<JsonElement> Request(string op, object? body = null)
        {
            var id = $"t{++nextId}";
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { id, op, body }));
            await process.StandardInput.FlushAsync();
            var reply = await replies.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(id, reply.GetProperty("id").GetString());
            return reply;
        }

        public Task<JsonElement> NextPush() => pushes.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));

        public void Dispose()
        {
            try
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(2000);
            }
            catch (InvalidOperationException) { }
            process.Dispose();
        }
    }


    static async Task<Plugin> StartServer(int port)
    {
        var server = new Plugin("Galvotra.Modbus.Server", $"mb.tcp://127.0.0.1:{port}");
        // The port is bound before the first request is read, so an answer means it listens.
        Assert.Equal("OK", (await server.Request("Status")).GetProperty("op").GetString());
        return server;
    }

    static async Task ServerWrite(Plugin server, string nodeId, object value)
        => Assert.Equal("OK", (await server.Request("WriteTag", new { nodeId, value })).GetProperty("op").GetString());

    static MbDriver StartDriver(int port, string profile)
    {
        var driver = new MbDriver(1, new Uri($"mb.tcp://127.0.0.1:{port}")) { RestartInterval = TimeSpan.FromMilliseconds(200) };
        driver.LoadProfileFromJson(JsonDocument.Parse(profile).RootElement);
        driver.Kick();
        return driver;
    }

    static MainTag Tag(MbDriver driver, string deviceAddr)
        => driver.Tags.Items.OfType<MainTag>().Single(t => t.Addr == $"Val MapAddr \"{deviceAddr}\"");

    static bool Holds(MainTag tag, object? value, TagQuality quality) => Equals(tag.Value, value) && tag.GetStatus().Quality == quality;

    static Task Until(Func<bool> condition, string what) => TestWait.Until(condition, what, 10);

    [Fact]
    public async Task ModbusServerRegistersReadIntoTagsWithGoodQuality()
    {
        var port = FreePort();
        using var server = await StartServer(port);
        await ServerWrite(server, Float, 12.5);
        await ServerWrite(server, Int, 321);
        await ServerWrite(server, Coil, true);
        await ServerWrite(server, UInt32, 3_000_000_000);
        using var driver = StartDriver(port, Map(Float, Int, Coil, UInt32));
        await Until(() => Holds(Tag(driver, Float), 12.5f, TagQuality.Good), "the float register");
        await Until(() => Holds(Tag(driver, UInt32), 3_000_000_000L, TagQuality.Good), "the uint32 register above the int range");
        await Until(() => Holds(Tag(driver, Int), 321L, TagQuality.Good), "the int register");
        await Until(() => Holds(Tag(driver, Coil), true, TagQuality.Good), "the coil");
        Assert.Equal(DriverState.Running, driver.State);
    }

    [Fact]
    public async Task ModbusSubscribedRegisterPushesItsChange()
    {
        var port = FreePort();
        using var server = await StartServer(port);
        await ServerWrite(server, Float, 1.5);
        using var driver = StartDriver(port, Map(Float));
        await Until(() => Holds(Tag(driver, Float), 1.5f, TagQuality.Good), "the first value");
        await ServerWrite(server, Float, 99.25);
        await Until(() => Holds(Tag(driver, Float), 99.25f, TagQuality.Good), "the changed value");
    }

    [Fact]
    public async Task ModbusTagWrittenByHubReachesTheRegister()
    {
        var port = FreePort();
        using var server = await StartServer(port);
        await server.Request("Subscription", new { nodeIds = new[] { Int, Float, Coil } });
        using var driver = StartDriver(port, Map(Float, Int, Coil));
        await Until(() => driver.State == DriverState.Running, "Running");
        // As the hub does: a user's write goes on through PluginDriver.WriteTag.
        foreach (var t in new[] { Tag(driver, Float), Tag(driver, Int), Tag(driver, Coil) })
            t.ValueUpdatedByUser += (s, _) => Assert.True(driver.WriteTag(((Tag)s!).Addr, ((Tag)s!).Value));
        // The server reports the writes of an outside master to its subscribed registers.
        Tag(driver, Int).SetValueFromUser(4321L);
        var push = (await server.NextPush()).GetProperty("body");
        Assert.Equal((Int, 4321.0), (push.GetProperty("nodeId").GetString(), push.GetProperty("value").GetDouble()));
        Tag(driver, Float).SetValueFromUser(33.5f);
        push = (await server.NextPush()).GetProperty("body");
        Assert.Equal((Float, 33.5), (push.GetProperty("nodeId").GetString(), push.GetProperty("value").GetDouble()));
        Tag(driver, Coil).SetValueFromUser(true);
        push = (await server.NextPush()).GetProperty("body");
        Assert.Equal((Coil, true), (push.GetProperty("nodeId").GetString(), push.GetProperty("value").GetBoolean()));
        var read = await server.Request("ReadTag", new { nodeId = Float });
        Assert.Equal(33.5, read.GetProperty("body").GetProperty("value").GetDouble());
        Assert.False(driver.WriteTag("no such tag", 1));
    }

    [Fact]
    public async Task ModbusRegisterTheServerRefusesReadsBad()
    {
        var port = FreePort();
        using var server = await StartServer(port);
        await ServerWrite(server, Float, 7.0);
        // The last holding register (numbered from 400001): a float needs one more, so the server answers "illegal address".
        const string beyond = "h=465536;type=float";
        using var driver = StartDriver(port, Map(Float, beyond));
        await Until(() => Holds(Tag(driver, Float), 7f, TagQuality.Good), "the good register");
        await Until(() => Holds(Tag(driver, beyond), null, TagQuality.Bad), "the refused register to turn Bad");
    }

    [Fact]
    public async Task ModbusBadAddressInTheMapIsADeviceErrorAndTheGoodTagStillReads()
    {
        var port = FreePort();
        using var server = await StartServer(port);
        await ServerWrite(server, "h=40005", 5);
        using var driver = new MbDriver(1, new Uri($"mb.tcp://127.0.0.1:{port}"));
        var errors = new List<string>();
        driver.DeviceError += (_, e) => errors.Add(e.Error.Text);
        driver.LoadProfileFromJson(JsonDocument.Parse(Map("h=40005", "h=4000x")).RootElement);
        driver.Kick();
        await Until(() => Holds(Tag(driver, "h=40005"), 5f, TagQuality.Good), "the good tag");
        await Until(() => errors.Any(e => e.Contains("'h=4000x'")), "a device error naming the bad address");
    }

    [Fact]
    public async Task ModbusTagsTurnBadWhenTheServerGoesAndRecoverWhenItIsBack()
    {
        var port = FreePort();
        var server = await StartServer(port);
        await ServerWrite(server, Float, 2.5);
        using var driver = StartDriver(port, Map(Float));
        await Until(() => Holds(Tag(driver, Float), 2.5f, TagQuality.Good), "the value");
        server.Dispose();
        await Until(() => Tag(driver, Float).GetStatus().Quality == TagQuality.Bad, "Bad quality");
        using var again = await StartServer(port);
        await ServerWrite(again, Float, 3.5);
        await Until(() => Holds(Tag(driver, Float), 3.5f, TagQuality.Good), "the value after reconnecting");
    }

    [Fact]
    public async Task ModbusServerDeviceExportsTheUnitChannelValueToItsRegister()
    {
        var port = FreePort();
        var source = new UnitChannelSource();
        using var serverDriver = new MbServerDriver(2, new Uri($"mb.tcp://127.0.0.1:{port}"), source);
        serverDriver.LoadProfileFromJson(JsonDocument.Parse(
            """{"ChannelMapId":"s","ChannelMap":[{"Name":"S1","DeviceAddr":"uid=1;unitChannel=1;h=40001;type=float","DataTypeName":"float","CategoryName":"Val"}]}""").RootElement);
        serverDriver.Kick();
        source.Tag.Value = 1.5f;
        await Until(() => serverDriver.State == DriverState.Running, "the server device to run");
        using var driver = StartDriver(port, Map(Float));
        await Until(() => Holds(Tag(driver, Float), 1.5f, TagQuality.Good), "the exported value");
        source.Tag.Value = 2.5f;
        await Until(() => Holds(Tag(driver, Float), 2.5f, TagQuality.Good), "the changed value");
    }

    [Theory]
    [InlineData("Galvotra.Modbus.Server", "ReadTag")]
    [InlineData("Galvotra.Modbus.Server", "Subscription")]
    [InlineData("Galvotra.Modbus.Client", "ReadTag")]
    [InlineData("Galvotra.Modbus.Client", "Subscription")]
    public async Task ModbusBadNodeIdAnswersError(string program, string op)
    {
        var port = FreePort();
        using var server = await StartServer(port);
        using var plugin = program == "Galvotra.Modbus.Server" ? null : new Plugin(program, $"mb.tcp://127.0.0.1:{port}");
        object body = op == "ReadTag" ? new { nodeId = "x=1;y" } : new { nodeIds = new[] { Float, "nonsense" } };
        var reply = await (plugin ?? server).Request(op, body);
        Assert.Equal("ERROR", reply.GetProperty("op").GetString());
        Assert.False(string.IsNullOrEmpty(reply.GetProperty("body").GetProperty("message").GetString()));
    }

    [Theory]
    [InlineData(2)]
    [InlineData(2, "")]
    [InlineData(2, "not a uri")]
    [InlineData(2, "http://127.0.0.1:1502")]
    [InlineData(3, "mb.tcp://127.0.0.1:{free}")]
    public void ModbusClientExitCode(int expected, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Galvotra.Modbus.Client"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args)
            start.ArgumentList.Add(a.Replace("{free}", FreePort().ToString()));
        using var p = Process.Start(start)!;
        Assert.True(p.WaitForExit(10_000), "the client did not exit");
        Assert.Equal(expected, p.ExitCode);
    }

    [Fact]
    public async Task ModbusDriverWhosePluginRefusesTheUriFailsConfigWithoutTellingThePassword()
    {
        using var driver = new MbDriver(1, new Uri("mb.xyz://user:secret@127.0.0.1:1502")) { RestartInterval = TimeSpan.FromMilliseconds(200) };
        var errors = new List<string>();
        driver.DeviceError += (_, e) => errors.Add(e.Error.Text);
        driver.LoadProfileFromJson(JsonDocument.Parse(Map(Float)).RootElement);
        driver.Kick();
        await Until(() => driver.State == DriverState.ConfigError, "ConfigError");
        Assert.Contains(errors, e => e.Contains("mb.xyz://127.0.0.1:1502"));
        Assert.DoesNotContain(errors, e => e.Contains("secret"));
    }

    [Fact]
    public async Task ModbusClientStatusTellsItsEndpointAndNodes()
    {
        var port = FreePort();
        using var server = await StartServer(port);
        using var client = new Plugin("Galvotra.Modbus.Client", $"mb.tcp://127.0.0.1:{port}");
        await client.Request("Subscription", new { nodeIds = new[] { Float, Coil } });
        var status = (await client.Request("Status")).GetProperty("body").GetProperty("statusMessage").GetString();
        Assert.Equal($"endpoint mb.tcp://127.0.0.1:{port}: 2 nodes", status);
    }

    [Theory]
    [InlineData("""{"ChannelMapId":"m1"}""")]
    [InlineData("""{"ChannelMapId":"m1","ChannelMap":[]}""")]
    public async Task ModbusProfileWithoutChannelMapFailsConfig(string profile)
    {
        var port = FreePort();
        using var server = await StartServer(port);
        using var driver = new MbDriver(1, new Uri($"mb.tcp://127.0.0.1:{port}"));
        var errors = new List<string>();
        driver.DeviceError += (_, e) => errors.Add(e.Error.Text);
        Assert.Equal(0, driver.LoadProfileFromJson(JsonDocument.Parse(profile).RootElement).ChannelsCount);
        driver.Kick();
        await Until(() => driver.State == DriverState.ConfigError, "ConfigError");
        Assert.Contains(errors, e => e.Contains("карте каналов"));
    }
}

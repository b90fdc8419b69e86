using System.Diagnostics;
using System.Text.Json;
using Galvotra.Icp;
using Galvotra.IcpModule;
using Xunit;
using static Galvotra.Tests.TestWait;

namespace Galvotra.Tests;

public class IcpTests
{
    static JsonElement Map(params (string Name, string DeviceAddr)[] channels) => JsonSerializer.SerializeToElement(
        new IcpProfile("I7017", [.. channels.Select(c => new DeviceChannelMappingRule(c.Name, c.DeviceAddr, "float", "Val"))]), Json.Options);

    [Theory]
    [InlineData("adrdev=1;ai=0", true)]
    [InlineData("adrdev=3; AI=5;maxch=8;swap=1", true)]
    [InlineData("adrdev=2;do=12", true)]
    [InlineData("adrdev=1", false)]
    [InlineData("ai=0", false)]
    [InlineData("adrdev=x;ai=0", false)]
    [InlineData("", false)]
    public void IcpNodeAddrParserAcceptsAndRejects(string nodeId, bool valid)
    {
        Assert.Equal(valid, IcpNodeAddrParser.TryParse(nodeId, out _));
        if (nodeId == "adrdev=3; AI=5;maxch=8;swap=1")
            Assert.Equal(new IcpNodeAddr(3, IcpPointKind.Ai, 5), IcpNodeAddrParser.Parse(nodeId));
    }

    [Fact]
    public async Task IcpClientReadsTheModuleChannels()
    {
        using var module = new I7017Module();
        using var client = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Galvotra.Icp.Client"), $"i7017+tcp://127.0.0.1:{module.Port}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        try
        {
            client.StandardInput.WriteLine("""{"id":"1","op":"ReadTag","body":{"nodeId":"adrdev=1;ai=0, adrdev=1;ai=5"}}""");
            var reply = JsonDocument.Parse((await client.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)))!).RootElement;
            Assert.Equal("ReadTag", reply.GetProperty("op").GetString());
            var values = reply.GetProperty("body").GetProperty("value");
            Assert.Equal(module.LastValues[0], values.GetProperty("adrdev=1;ai=0").GetDouble());
            Assert.Equal(module.LastValues[5], values.GetProperty("adrdev=1;ai=5").GetDouble());
        }
        finally
        {
            client.Kill();
        }
    }

    [Fact]
    public async Task IcpDriverGetsBothChannelValuesIntoItsTags()
    {
        using var module = new I7017Module();
        using var driver = new IcpDriver(1, new Uri($"i7017+tcp://127.0.0.1:{module.Port}"));
        Assert.NotNull(driver.LoadProfileFromJson(Map(("Канал 0", "adrdev=1;ai=0"), ("Канал 3", "adrdev=1;ai=3"))));
        driver.Kick();
        object? TagValue(string name) => driver.Tags.Items.FirstOrDefault(t => t.Label == name)?.Value;
        await Until(() => Equals(TagValue("Канал 0"), (float)module.LastValues[0]) && Equals(TagValue("Канал 3"), (float)module.LastValues[3]),
            "both channel values in the tags");
        Assert.Equal(DriverState.Running, driver.State);
    }

    [Fact]
    public void IcpProfileWithDuplicateNameIsReportedInvalid()
    {
        using var driver = new IcpDriver(1, new Uri("i7017+tcp://127.0.0.1:1"));
        var errors = new List<DeviceError>();
        driver.DeviceError += (_, e) => errors.Add(e.Error);
        Assert.Null(driver.LoadProfileFromJson(Map(("Канал", "adrdev=1;ai=0"), ("Канал", "adrdev=1;ai=1"))));
        Assert.Contains("дубликаты", Assert.Single(errors).Text);
        Assert.Equal("каналов: 8", IcpProfileGenerator.Generate("I7017", 1).ShortInfo);
    }
}

using System.Diagnostics;
using System.Text.Json;
using Galvotra.Vk;
using Galvotra.VkDevice;
using Xunit;
using static Galvotra.Tests.TestWait;

namespace Galvotra.Tests;

public class VkDriverTests
{
    static VkDriver Connect(VkController device, bool kick = true)
    {
        // The 200 ms RestartInterval keeps a reconnect well inside Until's default 15 s wait.
        var driver = new VkDriver(1, new Uri($"vk://127.0.0.1:{device.Port}")) { RestartInterval = TimeSpan.FromMilliseconds(200) };
        // Until Kick is called the driver does not run, which lets a test load a profile first.
        if (kick)
            driver.Kick();
        return driver;
    }

    /// <summary>
    /// Gives null while no tag has the address, so comparisons simply fail until the tag appears.
    /// </summary>
    static object? TagValue(VkDriver driver, string addr) => driver.Tags.Items.FirstOrDefault(t => t.Addr == addr)?.Value;

    // Channel 1 of the stand-in: unit 1, mount 1, vertical. Speed is the main value, Voltage the DC component.
    static bool RmsTagsMatch(VkDriver driver, VkController device) => device.LastRms is [var ch1, ..]
        && Equals(TagValue(driver, "U1 1 v Speed"), ch1[0]) && Equals(TagValue(driver, "U1 1 v Voltage"), ch1[6]);

    [Fact]
    public async Task VkReachesRunningAndRmsTagsTakeTheDeviceValues()
    {
        using var device = new VkController();
        using var driver = Connect(device);
        await Until(() => driver.State == DriverState.Running, "Running");
        Assert.Equal(device.Profile, driver.Profile);
        await Until(() => RmsTagsMatch(driver, device), "RMS tags");
        var speed = TagValue(driver, "U1 1 v Speed");
        // Waiting for a changed value shows that polling goes on after the first read.
        await Until(() => !Equals(TagValue(driver, "U1 1 v Speed"), speed), "a changed RMS value");
        // The visible poll-interval tag is the one that sets the poll rate.
        driver.Tags.Items.Single(t => t.Category == Tags.TagCategory.ReadRateASV).Value = TimeSpan.FromSeconds(1);
        // Writing the ReadRateASV tag is enough to change DataRequestInterval right away.
        Assert.Equal(TimeSpan.FromSeconds(1), driver.DataRequestInterval);
    }

    // The hub loads the stored profile before it starts the driver: that profile is uploaded once the driver runs.
    [Theory]
    [InlineData(1, false)]
    [InlineData(2, false)]
    [InlineData(3, false)]
    [InlineData(2, true)]
    public async Task VkProfileWrittenReadsBackEqual(int version, bool beforeStart)
    {
        using var device = new VkController();
        // With beforeStart the driver is created without Kick, loaded with the profile and only
        // then kicked, the order the hub uses.
        using var driver = Connect(device, kick: !beforeStart);
        if (!beforeStart)
            await Until(() => driver.State == DriverState.Running, "Running");
        // The version decides which fields vary: from version 2 the sample rate is 51200 and
        // Offset is 0.5, and from version 3 FixedRange is 2.
        var profile = new VkProfile(VkParameters.Default, Version: version, SkipPoints: 3, SampleRate: version > 1 ? 51200 : 25600)
        {
            Channels =
            [
                new VkChannelProfile(0, UnitNo: 2, MountNo: 3, Direction: Direction.Axial, Gain: 2, Sensitivity: 100,
                    Offset: version > 1 ? 0.5f : 0, WarnSpeed: 4.5f, AlarmSpeed: 7.1f, FixedRange: version > 2 ? 2 : 1)
                    { DirectSpectrums = [new(0, 6400, 800, 2)], EnvelopeSpectrums = [new(0, 3200, 400, 2, 1000)] },
            ],
        };
        // The profile goes through JSON with Json.Options, as a stored profile would. The object
        // returned is the one the checks below compare.
        var written = (VkProfile)driver.LoadProfileFromJson(JsonSerializer.SerializeToElement(profile, Json.Options));
        if (beforeStart)
            driver.Kick();
        // Equality with device.Profile shows the upload, and equality with driver.Profile while
        // Running shows the driver read it back.
        await Until(() => written.Equals(device.Profile), "the device to take the profile");
        await Until(() => written.Equals(driver.Profile) && driver.State == DriverState.Running, "the driver to read it back");
    }

    [Fact]
    public async Task VkSpectrumMeasurementReturnsTheDeviceSamples()
    {
        using var device = new VkController();
        using var driver = Connect(device);
        await Until(() => driver.State == DriverState.Running, "Running");
        // TrySetResult keeps only the first update if the event fires again.
        var updated = new TaskCompletionSource<MeasurementEventArgs>();
        driver.MeasurementUpdated += (_, e) => updated.TrySetResult(e);
        driver.AddMeasurementRequest(new DeviceMeasurementRequest(
            new MeasurementRequest([new SamplesMeasurementRequest(1, 1, AcsType.Spectrum, 1)]), 7));
        // WaitAsync bounds the wait to 10 s, so a lost event fails the test instead of hanging it.
        var result = (await updated.Task.WaitAsync(TimeSpan.FromSeconds(10))).UpdatedChannel;
        // The result must carry exactly the samples the device last sent: 1600 of them, as a
        // direct spectrum at 3200.
        Assert.Equal(1600, result.Samples.Length);
        Assert.Equal(device.LastSamples, result.Samples);
        Assert.Equal(AcsMode.DirectSpectrum, result.AcsMode);
        Assert.Equal(3200, result.Frequency);
    }

    [Fact]
    public async Task VkBrokenReplyIsReportedAndTheNextIsRead()
    {
        using var device = new VkController();
        using var driver = Connect(device);
        await Until(() => RmsTagsMatch(driver, device), "RMS tags");
        var errors = new List<DeviceError>();
        // The handler takes the lock because the event can run on another thread while the test
        // reads the list.
        driver.DeviceError += (_, e) => { lock (errors) errors.Add(e.Error); };
        // One broken RMS reply must give an error naming Rms without leaving Running, and the next
        // good reply must update the tags again.
        device.BreakNextRms = true;
        await Until(() => { lock (errors) return errors.Count > 0; }, "the broken reply to be reported");
        Assert.Contains("Rms", errors[0].Text);
        await Until(() => RmsTagsMatch(driver, device), "the next RMS reply");
        Assert.Equal(DriverState.Running, driver.State);
    }

    [Fact]
    public async Task VkUnansweredPollsRestartTheConnection()
    {
        using var device = new VkController();
        using var driver = Connect(device);
        await Until(() => driver.State == DriverState.Running, "Running");
        var errors = new List<DeviceError>();
        driver.DeviceError += (_, e) => { lock (errors) errors.Add(e.Error); };
        // Unanswered polls must push the driver out of Running with a CommandTimeout error.
        device.Silent = true;
        await Until(() => driver.State != DriverState.Running, "the poll timeout");
        // Answering again lets the restarted session reach Running with matching RMS tags.
        device.Silent = false;
        lock (errors)
            Assert.Contains(errors, e => e.Text.Contains(nameof(CommandErrorCode.CommandTimeout)));
        await Until(() => driver.State == DriverState.Running && RmsTagsMatch(driver, device), "the restarted session");
    }
}

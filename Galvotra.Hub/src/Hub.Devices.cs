/*
 * Creates, loads and starts one driver per device that the Devices map assigns to this node, and
 * passes what the drivers raise on to the data source. SyncDevices first stops each running driver
 * whose record is gone or no longer equal, then starts every device left without a driver.
 * StartDriver creates the driver by model, subscribes to its events, watches its tags, loads its
 * stored profile, and only then stores the entry and kicks the driver. While a stored profile
 * loads, the driver sits in loadingProfile, so profile updates raised by that load are not sent
 * back. Measurement samples are stored, then handed to OnMeasurementAnswered.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Galvotra.Icp;
using Galvotra.Modbus;
using Galvotra.Opc;
using Galvotra.Pseudo;
using Galvotra.Vk;

namespace Galvotra;

/// <summary>
/// One driver per device this node handles, made by the device's model, loaded with its stored profile and started;
/// what the drivers report (errors, profiles the device supplied, measured samples) goes to the data source.
/// </summary>
public sealed partial class Hub
{
    /// <summary>
    /// Keyed by device id. The record is kept so the next sync can tell whether it changed, and
    /// TagWatch is the WatchTags subscription that StopDriver disposes.
    /// </summary>
    private readonly ConcurrentDictionary<int, (DeviceRecord Record, DeviceDriver Driver, IDisposable TagWatch)> drivers = new();
    /// <summary>
    /// Used as a concurrent set: a driver is in it only while LoadProfile runs for it, and the byte
    /// value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<DeviceDriver, byte> loadingProfile = new();

    public DeviceDriver? GetDriver(int deviceId) => drivers.TryGetValue(deviceId, out var d) ? d.Driver : null;

    private DeviceDriver? CreateDriver(DeviceRecord rec)
    {
        var uri = new Uri(rec.Uri);
        // An id with no known model falls through every branch to the warning below, which logs
        // the raw id when there is no code.
        var model = EnumLikeBase<DeviceModel>.LookupById(rec.ModelId);
        if (model == DeviceModel.Vk)
            return new VkDriver(rec.Id, uri);
        if (model == DeviceModel.I7017)
            return new IcpDriver(rec.Id, uri);
        if (model == DeviceModel.Modbus)
            return new MbDriver(rec.Id, uri);
        if (model == DeviceModel.ModbusSrv)
            return new MbServerDriver(rec.Id, uri, this);
        if (model == DeviceModel.OpcUa)
            return new OpcUaDriver(rec.Id, uri);
        if (model == DeviceModel.OpcUaSrv)
            return new OpcUaServerDriver(rec.Id, uri, this);
        if (model == DeviceModel.Aggregator)
        {
            var aggregator = new AggregatorDriver(rec.Id, uri);
            aggregator.SetPlugin(new AggregatorPseudoPlugin(aggregator, this));
            return aggregator;
        }
        if (model == DeviceModel.UnitStat)
        {
            var unitStat = new UnitStatDriver(rec.Id, uri);
            unitStat.SetPlugin(new UnitStatPseudoPlugin(unitStat, this));
            return unitStat;
        }
        if (model == DeviceModel.Trend)
            return new TrendDriver(rec.Id, uri, this);
        if (model == DeviceModel.InternalTags)
            return new InternalTagsDriver(rec.Id, uri);
        logger.LogWarning("device {id}: model {model} is not run by this hub", rec.Id, model?.Code ?? rec.ModelId.ToString());
        return null;
    }

    /// <summary>Starts drivers for new devices, restarts those whose record changed and stops those gone.</summary>
    private void SyncDevices()
    {
        // Removing entries from a ConcurrentDictionary while enumerating it does not throw, so
        // StopDriver can run inside this loop.
        foreach (var (id, running) in drivers)
        {
            // A changed record is stopped here and started again by the loop below, because its id
            // is then missing from drivers.
            if (Devices.TryGetValue(id, out var rec) && rec == running.Record)
                continue;
            StopDriver(id);
        }
        foreach (var rec in Devices.Values.Where(r => !drivers.ContainsKey(r.Id)))
        {
            try
            {
                // A device that fails to start is logged and skipped; it gets no entry in drivers,
                // so the next sync tries it again.
                StartDriver(rec);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "device {id} could not be started", rec.Id);
            }
        }
    }

    private void StartDriver(DeviceRecord rec)
    {
        if (CreateDriver(rec) is not { } driver)
            return;
        driver.DeviceError += OnDeviceError;
        driver.DeviceProfileUpdated += OnDeviceProfileUpdated;
        driver.MeasurementUpdated += OnMeasurementUpdated;
        driver.DeviceStateChanged += OnDeviceStateChanged;
        // Watched before the profile is loaded: restoring stored values inside the first snapshot of the profile's tags
        // could deadlock with a pseudo device's plugin, which writes those tags from the channel thread.
        var tagWatch = WatchTags(driver);
        LoadProfile(driver, dataSource.GetCurrentDeviceProfile(rec.Id));
        // The entry is stored only after the profile is loaded and before the kick, so GetDriver
        // already finds the driver once it runs.
        drivers[rec.Id] = (rec, driver, tagWatch);
        driver.Kick();
    }

    private void StopDriver(int deviceId)
    {
        if (!drivers.TryRemove(deviceId, out var running))
            return;
        // ForgetTag removes an index entry only if it still maps to this same tag object, so a tag
        // with the same key from a newer owner stays indexed.
        running.TagWatch.Dispose();
        running.Driver.Dispose();
        foreach (var tag in running.Driver.Tags.Items)
            ForgetTag(tag);
    }

    private void LoadProfile(DeviceDriver driver, DeviceProfileRecord? profileRecord)
    {
        // With no stored record or no contents, the driver keeps the state it was created with and
        // ProfileId is not set.
        if (profileRecord?.Contents is not { } contents)
            return;
        // The finally block clears the mark even when loading throws, so later profiles the device
        // supplies are not ignored.
        loadingProfile[driver] = 0;
        try
        {
            // A null result means the profile was rejected; ProfileId changes only when the load
            // succeeds.
            if (driver.LoadProfileFromJson(contents) is null)
                logger.LogWarning("device {id}: stored profile {profile} is not valid", driver.DeviceId, profileRecord.Id);
            else
                driver.ProfileId = profileRecord.Id;
        }
        finally
        {
            loadingProfile.TryRemove(driver, out _);
        }
    }

    private void OnDeviceError(object? sender, DeviceErrorEventArgs e)
    {
        if (sender is DeviceDriver driver)
            dataSource.PostDeviceError(new DeviceErrorRecord(driver.DeviceId, e.Error));
    }

    private void OnDeviceStateChanged(object? sender, DeviceStateChangedEventArgs e)
        => logger.LogInformation("{driver}: {state}", sender, e.NewState);

    /// <summary>A profile the device itself supplied is stored as the device's current one.</summary>
    private void OnDeviceProfileUpdated(object? sender, DeviceProfileEventArgs e)
    {
        // Profiles raised while a stored one is loading are not sent back to the data source as
        // new.
        if (sender is not DeviceDriver driver || e.Profile is null || loadingProfile.ContainsKey(driver))
            return;
        // Serializing with the runtime type keeps the properties of a derived profile type, which
        // the declared type would drop.
        var contents = JsonSerializer.SerializeToElement(e.Profile, e.Profile.GetType(), Json.Options);
        if (dataSource.SendDeviceProfile(new DeviceProfileRecord(driver.DeviceId, contents, AppConfig.NodeGuid)) is { } id)
            driver.ProfileId = id;
    }

    private void OnMeasurementUpdated(object? sender, MeasurementEventArgs e)
    {
        if (sender is not DeviceDriver driver)
            return;
        var channel = e.UpdatedChannel;
        var request = channel.SampleRequest;
        try
        {
            // Duration is taken only from a SignalProfile; any other acoustic profile stores
            // TimeSpan.Zero.
            dataSource.SendMeasurementSamples(new MeasurementSamplesRecord(0, e.Result.Request.MeasurementId, null, null,
                driver.DeviceId, request.DeviceChannelNo, e.Result.DeviceProfileId, 0, GalvotraTime.Now,
                e.AcousticProfile is SignalProfile signal ? signal.Duration : TimeSpan.Zero, request.AcsType, channel.AcsMode,
                request.AcsId, channel.Frequency, channel.FilterFreq, channel.AvgCount, request.SpectrumVariant.ToString(),
                channel.Samples));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{driver}: samples of measurement {id} not stored", driver, e.Result.Request.MeasurementId);
        }
        // Runs whether or not the samples were stored, since a storage failure is only logged.
        OnMeasurementAnswered(e);
    }
}

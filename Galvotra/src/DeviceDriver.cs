/*
 * Base for device drivers: it keeps the connection state, the device's tags and reconnect pacing,
 * and leaves opening the link and asking for a profile to subclasses. Each state change updates
 * the connection and state tags and raises events, and a non-null profile that arrives while
 * SettingUp moves the driver to Running. Kick drives every reconnect: it cleans up the old link,
 * waits out RestartInterval since the last start, then calls StartConnection, turning any
 * exception into a configuration error. Dispose sets Disposing before its closing Kick, so that
 * Kick only cleans up.
 */
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using Galvotra.Aspects;
using Galvotra.Channels;
using Galvotra.Tags;
using System.Collections.Concurrent;
using System.Reactive.Linq;

namespace Galvotra;

public abstract class DeviceDriver : IDisposable, ITagsOwner, ICalcContext
{
    /// <summary>
    /// Как часто переподключаеться
    /// </summary>
    public TimeSpan RestartInterval { get; set; } = TimeSpan.FromSeconds(5);

    protected readonly ILogger logger;

    private readonly SourceCache<MainTag, TagKey> commonTags = new(t => t.Key);
    protected readonly SourceCache<MainTag, TagKey> tags = new(t => t.Key);

    /// <summary>
    /// Serves as its own key in ArchiveWillings, so equality is record equality; Statuses is
    /// compared as a sequence reference, so two requests with equal fields but different Statuses
    /// instances are separate entries.
    /// </summary>
    public record ArchiveWilling(ISourceCache<long, ArchiveRecord> Records, UnitChannelKey UnitChannelKey, DateTimeOffset? Start, TimeSpan? Duration, params IEnumerable<TagStatus> Statuses)
        ;

    private CancellationTokenSource stopSource;

    /// <summary>
    /// MinValue means no recent start, so the next Kick skips the wait.
    /// </summary>
    private DateTimeOffset lastStart = DateTimeOffset.MinValue;

    /// <summary>
    /// Each entry pairs a request with the profile and ProfileId current when it was queued.
    /// </summary>
    protected ConcurrentBag<DeviceMeasurementResult> PendingMeasurements { get; } = [];

    private Uri _uri;
    public Uri Uri
    {
        get => _uri;
        // A new address restarts the connection through Kick once the driver has left Initial;
        // assigning the same reference again does nothing.
        private set
        {
            if (value == _uri) return;
            _uri = value;

            if (State != DriverState.Initial)
                Kick();
        }
    }
    public int DeviceId { get; }

    public SourceCache<ArchiveWilling, ArchiveWilling> ArchiveWillings { get; } = new(x=>x);

    protected MainTag ConnTag { get; }
    protected MainTag DevStateTag { get; }
    protected MainTag RunDataUpdatesTag { get; }
    protected MainTag DataRequestIntervalTag { get; }

    public TagKey FillTagKey(TagKey tagKey)
    {
        // Returns a copy of the key with this driver's DeviceId; the given key is not changed.
        return tagKey with { DeviceId = DeviceId };
    }

    private DriverState _state;
    public virtual DriverState State
    {
        get => _state;
        // Repeated assignment of the same state returns early, so no tag update or event fires.
        // ConnTag is true only for Running, and Started fires after DeviceStateChanged only on
        // entering Running.
        protected set
        {
            if (value == _state) return;
            logger.LogInformation("Changing state from {Old} to {New}", _state, value);

            _state = value;
            ConnTag.Value = value == DriverState.Running;
            
            DevStateTag.Value = value.ToString();

            DeviceStateChanged?.Invoke(this, new DeviceStateChangedEventArgs(value));
            if (value==DriverState.Running)
                Started?.Invoke(this, EventArgs.Empty);
                
        }
    }

    
    public RmsResponse LastRms { get; protected set; }

    public bool RunDataUpdates
    {
        // The cast assumes the tag still holds a bool, as the constructor sets it.
        get => (bool)RunDataUpdatesTag.Value;
        set => RunDataUpdatesTag.Value = value;
    }

    public TimeSpan DataRequestInterval
    {
        get => (TimeSpan)DataRequestIntervalTag.Value;
        set => DataRequestIntervalTag.Value = value;
    }

    protected virtual TimeSpan DefaultDataRequestInterval => TimeSpan.FromSeconds(1);

   

    protected abstract Task StartConnection(CancellationToken ct = default);
    protected abstract void RequestProfile();

    
    public abstract IDeviceProfile LoadProfileFromJson(System.Text.Json.JsonElement json);


    public IDeviceProfile Profile
    {
        get => field;
        protected set
        {
            // Compared by reference, so an equal but new profile object still counts as a change.
            if (ReferenceEquals(value, field)) return;

            logger.LogInformation("Changing profile from {Old} to {New}", field?.ShortInfo ?? "(null)", value?.ShortInfo ?? "(null)");


            field = value;

            // A profile arriving during SettingUp is what finishes setup; a null profile or any
            // other state leaves State as it is.
            if (value is not null && State == DriverState.SettingUp)
                State = DriverState.Running;

            DeviceProfileUpdated?.Invoke(this, new DeviceProfileEventArgs(value));
        }
    }
    
    public DeviceDriver(int deviceId, Uri uri)
    {
        logger = AppConfig.GetLogger($"{GetType().FullName}-{deviceId}");

        DeviceId = deviceId;
        
        Uri = uri;

        ConnTag = new(deviceId, 0, TagCategory.Conn) { Value = false };
        DevStateTag = new(deviceId, 0, TagCategory.DevState) { Value = State.ToString() };
        RunDataUpdatesTag = new(deviceId, 0, TagCategory.RunDataUpdates) { Value = false };
        DataRequestIntervalTag = new(deviceId, 0, TagCategory.ReadRateASV) { Value = DefaultDataRequestInterval };

        // Prepend gives every subscriber the four fixed control tags first, before any change from
        // the tags cache. TransformMany flattens each main tag together with its subtags under
        // their own keys, and AutoRefresh re-emits an item whenever its Value changes.
        Tags = tags.Connect()
            .Prepend(
                new ChangeSet<MainTag, TagKey>(
                    [
                        new Change<MainTag,TagKey>(ChangeReason.Add, ConnTag, ConnTag, 0),
                        new Change<MainTag,TagKey>(ChangeReason.Add, DevStateTag, DevStateTag, 1),
                        new Change<MainTag,TagKey>(ChangeReason.Add, RunDataUpdatesTag, RunDataUpdatesTag, 2),
                        new Change<MainTag,TagKey>(ChangeReason.Add, DataRequestIntervalTag, DataRequestIntervalTag, 3),
                        
                    ]
                )
            )
            .TransformMany(x => x.WithSubtags(), t => t.Key)
            .AutoRefresh(x => x.Value)
            .OnItemRefreshed(x => logger.LogTrace("DeviceDriver REFRESH for {x}", x.FullAddr))
            .AsObservableCache();

        
    }


    public IObservableCache<Tag, TagKey> Tags { get; }
    
    public long ProfileId { get; set; }

    #region Events    
    public event EventHandler<DeviceStateChangedEventArgs> DeviceStateChanged;    
    public event EventHandler<DeviceProfileEventArgs> DeviceProfileUpdated;
    public event EventHandler<DeviceErrorEventArgs> DeviceError;
    public event EventHandler Started;

    public event EventHandler<MeasurementEventArgs> MeasurementUpdated;
    #endregion

    public override string ToString() => $"Device #{DeviceId} at {Uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.Unescaped)}";




    public MainTag GetOrCreateMainTag(TagCategory cat) => GetOrCreateMainTag(cat.Code, cat, cat.Label);
    /// <summary>
    /// Main tags are keyed with subaddress 0, so subtag categories are rejected. A cache hit
    /// returns the stored tag; a miss builds a new MainTag for the caller.
    /// </summary>
    public MainTag GetOrCreateMainTag(string addr, TagCategory cat, string label)
    {
        if (cat.IsSubtag)
            throw new ArgumentException($"Subtag categories are not allowed here");

        var key = new TagKey(DeviceId, 0, addr, cat);
        var lookup = tags.Lookup(key);
        if (lookup.HasValue)
            return lookup.Value;

        var res = new MainTag(DeviceId, 0, addr, cat, label, true);
        return res;
    }

    

    [LogInfo(true, Exit = false)]
    public virtual void AddMeasurementRequest(DeviceMeasurementRequest devRequest)
    {
        // Snapshots Profile and ProfileId now, so a later profile change does not alter requests
        // already queued.
        PendingMeasurements.Add(new DeviceMeasurementResult(devRequest, Profile, ProfileId));
    }

    

    #region Common Channels

    protected virtual void CleanupConnection(bool force = false)
    {

    }

    /// <summary>
    /// Matches tags by Addr; ToDictionary throws if either list repeats an address. The three
    /// results are lazy queries, re-evaluated on each enumeration.
    /// </summary>
    private static (IEnumerable<Tag> Inserted,
             IEnumerable<Tag> Removed,
             IEnumerable<Tag> Updated)
CompareTagLists(
    IEnumerable<Tag> curTags,
    IEnumerable<Tag> newTags)
    {
        var curDict = curTags
            .ToDictionary(dt => dt.Addr);

        var newDict = newTags
            .ToDictionary(dt => dt.Addr);

        var curAddrs = new HashSet<string>(curDict.Keys);
        var newAddrs = new HashSet<string>(newDict.Keys);

        // Example: current A,B and new B,C give inserted C, removed A, and updated B taken from
        // the new list.
        var insertedAddrs = newAddrs.Except(curAddrs);
        var removedAddrs = curAddrs.Except(newAddrs);
        var updatedAddrs = curAddrs.Intersect(newAddrs);

        var inserted = insertedAddrs
            .Select(addr => newDict[addr]);

        var removed = removedAddrs
            .Select(addr => curDict[addr]);

        var updated = updatedAddrs
            .Select(addr => newDict[addr]);

        return (inserted, removed, updated);
    }

    /// <summary>
    /// Resetting lastStart lets a later forced Kick reconnect without waiting.
    /// </summary>
    protected void FailConfig(string errorText)
    {
        logger.LogWarning("FailConfig: {error}", errorText);
        State = DriverState.ConfigError;
        lastStart = DateTimeOffset.MinValue;
        DeviceError?.Invoke(this, new DeviceErrorEventArgs(new DeviceError($"Ошибка в конфигурации драйвера {GetType().Name} устройства №{DeviceId}: {errorText}", true)));
    }


    /// <summary>
    /// Runs in the background as async void, so callers cannot await it.
    /// </summary>
    public async void Kick(bool force = false, CancellationToken ct = default)
    {
        
        // ConfigError is left only when force is set; Disposing is never left.
        if (State != DriverState.Disposing && (State != DriverState.ConfigError || force))
            State = DriverState.Connecting;

        CleanupConnection(force);

        // Cleanup has already run, so a disposing or failed driver ends here without reconnecting.
        if (State==DriverState.Disposing || (State == DriverState.ConfigError && !force))
        {
            lastStart = DateTimeOffset.MinValue; 
            return;
        }

        // Example: RestartInterval 5 s and last start 2 s ago gives a 3 s wait; a start 6 s ago
        // gives a negative value and no wait.
        var beforeStart = RestartInterval - (GalvotraTime.Now - lastStart);
        if (beforeStart.Ticks>0)
            await Task.Delay(beforeStart, ct);

        lastStart = GalvotraTime.Now;

        // A driver disposed or failed in its configuration during the wait stays down.
        if (State == DriverState.Disposing || State == DriverState.ConfigError)
            return;
        State = DriverState.Connecting;
        

        try
        {
            await StartConnection(ct);
        }
        catch (Exception ex)
        {
            // Any failure to connect becomes ConfigError, so only a forced Kick tries again.
            FailConfig(ex.ToString());
        }
    }

    #endregion

    [Log(true, Exit = false)]
    protected void NotifyMeasurementUpdated(DeviceMeasurementResult result, ChannelMeasurementResult updatedChannel, AcousticProfile acousticProfile)
    {
        MeasurementUpdated?.Invoke(this, new MeasurementEventArgs(result, updatedChannel, acousticProfile));
    }

    /// <summary>
    /// A critical error sets ConfigError, which blocks later non-forced reconnects.
    /// </summary>
    protected void NotifyDeviceError(DeviceError error)
    {
        logger.Log(error.IsCritical ? LogLevel.Error : LogLevel.Warning, "Notifying about: {text}", error.Text);
        if (error.IsCritical)
            State = DriverState.ConfigError;

        DeviceError?.Invoke(this, new DeviceErrorEventArgs(error));
    }

    [LogInfo(true)]
    public void StopReadingAnswers()
    {
        // Cancel, dispose and clear, so a second call finds null and does nothing.
        stopSource?.Cancel();
        stopSource?.Dispose();
        stopSource = null;
    }
    protected bool IsDisposed { get; private set; }

    /// <summary>
    /// Если самоубиваемся, то устанавливаем состояние <see cref="DriverState.Disposing"/>.
    /// </summary>
    [Log(false)]
    protected virtual void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            // Set first so that the Kick below sees Disposing, runs CleanupConnection and returns
            // without reconnecting.
            State = DriverState.Disposing;

            if (disposing)
            {
                if (stopSource is not null)
                    StopReadingAnswers();

                Kick();
            }

            IsDisposed = true;
        }
    }

    public void Dispose()
    {
        // Не изменяйте этот код. Разместите код очистки в методе "Dispose(bool disposing)".
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

}

/// <summary>
/// The shorter constructor stamps the error with GalvotraTime.Now.
/// </summary>
public record DeviceError(DateTimeOffset Timestamp, string Text, bool IsCritical = false)
{
    /// <summary>
    /// Timestamped with GalvotraTime.Now at creation.
    /// </summary>
    public DeviceError(string text, bool isCritical = false) :this(GalvotraTime.Now, text, isCritical) { }
}

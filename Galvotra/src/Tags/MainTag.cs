/*
 * Models a main tag that owns a cache of subtags and turns their values into its own settings:
 * limit thresholds, override value, limit-checking, alarm and archive switches. Subtag values flow
 * in through observers set up in the constructor, and results such as notes, alarm level and
 * per-level limit flags flow back out to subtags through exporters. RunLimitChecks is the hub: it
 * runs whenever the value, override, switches or any limit input change, and on ticks of a timer
 * shared by all main tags while some limit still waits on a delay. The constructor wires every
 * observer and exporter before adding the initial subtags.
 */
using DynamicData;
using DynamicData.Binding;
using DynamicData.Kernel;
using Metalama.Patterns.Observability;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Timers;

namespace Galvotra.Tags;

using static TagCategory;

[Observable]
public class MainTag: Tag
{
    private static readonly ILogger logger = AppConfig.GetLogger<MainTag>();

    /// <summary>
    /// Shared by every main tag and started when the class loads; a tag gets its 250 ms ticks only
    /// while its DelayTimer_Tick handler is attached.
    /// </summary>
    public static readonly System.Timers.Timer RegularLimitChecksTimer = new(TimeSpan.FromMilliseconds(250)) { Enabled = true };

    private string? _combinedNotes;
    private bool _isArchiveEnabled = false;
    private bool _isLimitsCheckingEnabled = false;
    private bool _areAlarmsEnabled = true;
    private long _alarmLevel = 0;

    private bool _exceededLimit1;
    private bool _exceededLimit2;
    private bool _exceededLimit3;
    private bool _exceededLimit4;
    private bool _exceededLimit5;
    private bool _exceededLimit6;
    private bool _exceededLimit7;
    private bool _exceededLimit8;
    private bool _exceededLimit9;

    /// <summary>The limit thresholds and hysteresis, which have the value type of their main tag where that is numeric.</summary>
    internal static readonly HashSet<TagCategory> LimitValueCats =
        TagCategory.LimitCatsPerLevel.Skip(1).SelectMany(b => new[] { b.Hi, b.Lo, b.Hysteresis }).ToHashSet();

    /// <summary>
    /// Makes one subtag per category suited to mainCat, labelled "main [sub]". Limit thresholds and
    /// hysteresis take the main tag's type when that is Float, Int or Duration; e.g. an Int tag
    /// gets Int Hi/Lo subtags, while a String tag's Hi subtag keeps its category's default type.
    /// </summary>
    private static IEnumerable<Subtag> GenerateSubtags(int deviceId, int uid, string addr, TagCategory mainCat,
        string mainLabel, TagValueType valueType)
    {
        return mainCat
            .GetSuitableSubtags()
            .Select(subcat => new Subtag(deviceId, uid, addr, subcat, $"{mainLabel} [{subcat.Label}]",
                LimitValueCats.Contains(subcat) && (valueType == TagValueType.Float || valueType == TagValueType.Int
                    || valueType == TagValueType.Duration) ? valueType : subcat.DefaultValueType));
    }

    /// <summary>
    /// Uses the category code as address and its label as label; the channel check runs only after
    /// the chained constructors have built the object.
    /// </summary>
    public MainTag(int deviceId, int uid, TagCategory cat, params IEnumerable<Subtag> subtags)
        : this(deviceId, uid, cat.Code, cat, cat.Label, subtags)
    {
        if (cat.IsChannelSpecific)
        {
            throw new ArgumentException("Expected a non-channel-specific tag category", nameof(cat));
        }
    }

    public MainTag(int deviceId, int uid, string addr, TagCategory cat, string label, params IEnumerable<Subtag> subtags)
        : this(deviceId, uid, addr, cat, label, cat.DefaultValueType, subtags) { }

    /// <summary>withSubtags: the tag gets every subtag its category suits (limits, override, archive...).</summary>
    public MainTag(int deviceId, int uid, TagCategory cat, bool withSubtags)
        : this(deviceId, uid, cat, withSubtags ? GenerateSubtags(deviceId, uid, cat.Code, cat, cat.Label, cat.DefaultValueType) : []) { }

    public MainTag(int deviceId, int uid, string addr, TagCategory cat, string label, bool withSubtags)
        : this(deviceId, uid, addr, cat, label, cat.DefaultValueType, withSubtags) { }

    public MainTag(int deviceId, int uid, string addr, TagCategory cat, string label, TagValueType valueType, bool withSubtags)
        : this(deviceId, uid, addr, cat, label, valueType, withSubtags ? GenerateSubtags(deviceId, uid, addr, cat, label, valueType) : []) { }

    public SourceCache<Subtag, TagKey> Subtags { get; } = new(x => x.Key);

    private readonly SourceCache<TagInfoLine, TagInfoLine> notes = new(x => x);

    public MainTag(int deviceId, int uid, string addr, TagCategory cat, string label, TagValueType valueType,
        params IEnumerable<Subtag> subtags)
        : base(deviceId, uid, addr, cat, label, valueType)
    {
        if (cat.IsSubtag)
        {
            throw new ArgumentException($"The '{cat}' is a subtag category", nameof(cat));
        }

        // "Limits" must be set up before the main tag observers below
        ValueLimit[] limits = new ValueLimit[TagCategory.MaxNumberOfLimitLevels];
        Limits = limits;
        for (int i = 0; i < TagCategory.MaxNumberOfLimitLevels; i++)
        {
            // Levels in LimitCatsPerLevel start at 1, so level i + 1 feeds limits[i].
            TagCategory.LimitCatsBundle bundle = LimitCatsPerLevel[i + 1];

            ValueLimit valueLimit = new();
            limits[i] = valueLimit;

            // Only a boolean true arms the alarm; null or any other value clears it.
            this.AddSubtagValueObserver(bundle.IsAlarm, x => valueLimit.IsAlarm = x is true);
            // Thresholds whose subtag type differs from the main tag's arrive as null and leave a
            // note in the Info text.
            this.AddSubtagValueObserver(bundle.Hi, x => valueLimit.High = x, TagInfoLine.HiLimitValueTypeInconsistency);
            this.AddSubtagValueObserver(bundle.Lo, x => valueLimit.Low = x, TagInfoLine.LoLimitValueTypeInconsistency);
            this.AddSubtagValueObserver(bundle.Hysteresis, x => valueLimit.Hysteresis = x, TagInfoLine.HysteresisInconsistency);

            this.AddSubtagValueObserver(bundle.TrgDelay, x => valueLimit.TriggerDelay = x as TimeSpan? ?? default);
            this.AddSubtagValueObserver(bundle.TrgDelay, x => valueLimit.CalmDelay = x as TimeSpan? ?? default);

            // Any change to a threshold, hysteresis or delay re-evaluates the limits at once.
            valueLimit.InputChanged += (_, _) => this.RunLimitChecks();
        }

        // The override is text (a String subtag); it stands in for the value in this tag's own type, or not at all.
        this.AddSubtagValueObserver(Override, x =>
        {
            // A text that cannot convert to this tag's type, such as "abc" on a Float tag, clears
            // the override instead of failing.
            try { this.OverrideValue = TagValueType.String.ConvertTo(x, ValueType); }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException) { this.OverrideValue = null; }
        });
        // Limit checking is on only when the CheckLim subtag holds true; unset or false turns it
        // off.
        this.AddSubtagValueObserver(CheckLim, x => this.IsLimitsCheckingEnabled = x is true);
        // Alarms are on unless the Alarmable subtag says false; an unset subtag leaves them on.
        this.AddSubtagValueObserver(Alarmable, x => this.AreAlarmsEnabled = x is not false);
        this.AddSubtagValueObserver(Archive, x => this.IsArchiveEnabled = x is true);

        // Limit states depend on these four properties, so a change to any of them re-runs the
        // checks.
        this.WhenAnyPropertyChanged(nameof(Value), nameof(OverrideValue), nameof(IsLimitsCheckingEnabled), nameof(AreAlarmsEnabled))
            .Subscribe(_ => RunLimitChecks());

        // Notes are keyed by themselves, so adding the same note twice keeps one copy; the names
        // are joined by newlines, and an empty or blank result becomes null.
        notes
            .Connect()
            .QueryWhenChanged(q => q.Count == 0 ? null
                : string.Join('\n', q.Items.Select(x => x.Name)) is { } joined && !string.IsNullOrWhiteSpace(joined) ? joined
                : null)
            .Subscribe(x => CombinedNotes = x);

        this.AddSubtagValueExporter(x => x.CombinedNotes, Info);
        this.AddSubtagValueExporter(x => x.AlarmLevel, Alarm);
        
        this.AddSubtagValueExporter(x => x.ExceededLimit1, Limit1);
        this.AddSubtagValueExporter(x => x.ExceededLimit2, Limit2);
        this.AddSubtagValueExporter(x => x.ExceededLimit3, Limit3);
        this.AddSubtagValueExporter(x => x.ExceededLimit4, Limit4);
        this.AddSubtagValueExporter(x => x.ExceededLimit5, Limit5);
        this.AddSubtagValueExporter(x => x.ExceededLimit6, Limit6);
        this.AddSubtagValueExporter(x => x.ExceededLimit7, Limit7);
        this.AddSubtagValueExporter(x => x.ExceededLimit8, Limit8);
        this.AddSubtagValueExporter(x => x.ExceededLimit9, Limit9);

        // The initial IsTriggered value is pushed at once, so each ExceededLimit flag matches its
        // limit from construction on.
        limits[0].WhenValueChanged(x => x.IsTriggered, true).Subscribe(x => ExceededLimit1 = x);
        limits[1].WhenValueChanged(x => x.IsTriggered, true).Subscribe(x => ExceededLimit2 = x);
        limits[2].WhenValueChanged(x => x.IsTriggered, true).Subscribe(x => ExceededLimit3 = x);
        limits[3].WhenValueChanged(x => x.IsTriggered, true).Subscribe(x => ExceededLimit4 = x);
        limits[4].WhenValueChanged(x => x.IsTriggered, true).Subscribe(x => ExceededLimit5 = x);
        limits[5].WhenValueChanged(x => x.IsTriggered, true).Subscribe(x => ExceededLimit6 = x);
        limits[6].WhenValueChanged(x => x.IsTriggered, true).Subscribe(x => ExceededLimit7 = x);
        limits[7].WhenValueChanged(x => x.IsTriggered, true).Subscribe(x => ExceededLimit8 = x);
        limits[8].WhenValueChanged(x => x.IsTriggered, true).Subscribe(x => ExceededLimit9 = x);

        // Added last so that every observer and exporter above is already connected and receives
        // each subtag as an addition.
        Subtags.AddOrUpdate(subtags);
    }
    
    /// <summary>
    /// Feeds the value of the subtag of category cat to newValueHandler: at addition, replacement,
    /// each Value or ValueType change, and as the default null at removal. With a note given, a
    /// subtag whose type differs from this tag's yields null and adds that note, and a matching
    /// type removes it.
    /// </summary>
    private void AddSubtagValueObserver(TagCategory cat, Action<object?> newValueHandler, TagInfoLine? valueTypeInconsistencyNote = null)
    {
        if (!cat.IsSubtag)
            throw new ArgumentException($"The '{cat}' is not a subtag category", nameof(cat));

        Func<Subtag, object?> extractor = valueTypeInconsistencyNote == null
            ? subtag => subtag.Value
            : subtag =>
            {
                if (subtag.ValueType != ValueType)
                {
                    notes.AddOrUpdate(valueTypeInconsistencyNote);
                    return null;
                }
                notes.RemoveKey(valueTypeInconsistencyNote);
                return subtag.Value;
            };
        
        PropertyChangedEventHandler propChangedHandler = (x, e) =>
        {
            if (x is Subtag subtag && e.PropertyName is nameof(Tag.Value) or nameof(Tag.ValueType))
                newValueHandler(extractor(subtag));
        };

        Subtags.Connect(x => x.Category == cat)
            .OnItemAdded(x =>
            {
                x.PropertyChanged += propChangedHandler;
                newValueHandler(extractor(x));
            })
            .OnItemUpdated((cur, old) =>
            {
                // The handler moves from the replaced subtag to the new one so the old object no
                // longer drives this tag.
                old.PropertyChanged -= propChangedHandler;
                cur.PropertyChanged += propChangedHandler;
                newValueHandler(extractor(cur));
            })
            .OnItemRemoved(x =>
            {
                x.PropertyChanged -= propChangedHandler;
                newValueHandler(default);
            })
            .AutoRefresh(x => x.Value)
            .AutoRefresh(x => x.ValueType)
            .OnItemRefreshed(x => 
                newValueHandler(extractor(x)))
            .Subscribe();
    }

    /// <summary>
    /// Copies a property of this tag into the subtag of category cat whenever that subtag is added
    /// or replaced and whenever the property changes; the expression is compiled once for reading
    /// and kept as an expression for change tracking.
    /// </summary>
    private void AddSubtagValueExporter<TProperty>(System.Linq.Expressions.Expression<Func<MainTag, TProperty>> accessor,
        TagCategory cat)
    {
        var compiledAccessor = accessor.Compile();

        Subtags.Connect(x => x.Category == cat)
            .OnItemAdded(x => x.Value = compiledAccessor(this))
            .OnItemUpdated((cur, _) => cur.Value = compiledAccessor(this))
            .AutoRefreshOnObservable(_ => this.WhenValueChanged(accessor))
            .OnItemRefreshed(x => x.Value = compiledAccessor(this))
            .Subscribe();
    }

    private void Override_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is Subtag subtag && e.PropertyName == nameof(Value))
        {
            OverrideValue = subtag.Value;
        }
    }

    private void CheckLim_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is Subtag subtag && e.PropertyName == nameof(Value))
        {
            IsLimitsCheckingEnabled = subtag.Value is true;
        }
    }

    public Subtag? GetSubtag(TagCategory subcat)
    {
        if (!subcat.IsSubtag) throw new ArgumentException("Not a subtag category", nameof(subcat));
        // Subtags share the main tag's key apart from the category, so the key is built by
        // swapping that in; a missing subtag gives null.
        return Subtags.Lookup(Key with { Category = subcat }).ValueOrDefault();
    }

    public Subtag this[TagCategory subcat]
    {
        // Unlike GetSubtag, this skips the category check and reads the lookup's Value without a
        // default.
        get => Subtags.Lookup(Key with { Category = subcat }).Value;
    }

    /// <summary>
    /// Builds a cache whose first change adds this main tag itself, followed by the subtags'
    /// changes cast to Tag.
    /// </summary>
    public IObservableCache<Tag, TagKey> WithSubtags()
    {
        var changes = (IChangeSet<Tag, TagKey>)new ChangeSet<Tag, TagKey>(
            [new Change<Tag, TagKey>(ChangeReason.Add, Key, this, 0)]);
        return Subtags.Cast<Subtag, TagKey, Tag>(s => s).Prepend(changes).AsObservableCache(false);
    }

    /// <summary>
    /// Status and Quality subtags are written independently; a missing one is skipped.
    /// </summary>
    public void SetStatus(TagStatus newStatus)
    {
        if (GetSubtag(Status) is { } statusTag) statusTag.Value = newStatus.UaStatus;
        if (GetSubtag(Quality) is not { } qualityTag) return;
        qualityTag.Value = newStatus.DaStatus;
    }

    public TagStatus GetStatus()
    {
        // The Status subtag's value text must parse as a uint; no subtag or a null value gives
        // Uncertain.
        return GetSubtag(Status) is {Value: not null } statusTag && statusTag.Value.ToString() is { } statusText
            ? TagStatus.FromUa(uint.Parse(statusText))
            : TagStatus.Uncertain;
    }

    #region Alarms
    /// <summary>
    /// The change is announced so that the exporter passes it on to the Info subtag.
    /// </summary>
    private string? CombinedNotes
    {
        get => _combinedNotes; 
        set { if (value != _combinedNotes) { _combinedNotes = value; OnPropertyChanged(nameof(CombinedNotes)); } }
    }

    public bool IsArchiveEnabled
    {
        get => _isArchiveEnabled;
        private set { if (_isArchiveEnabled != value) { _isArchiveEnabled = value; OnPropertyChanged(nameof(IsArchiveEnabled)); } }
    }

    public bool IsLimitsCheckingEnabled
    {
        get => _isLimitsCheckingEnabled;
        private set { if (_isLimitsCheckingEnabled != value) { _isLimitsCheckingEnabled = value; OnPropertyChanged(nameof(IsLimitsCheckingEnabled)); } }
    }

    public bool AreAlarmsEnabled
    {
        get => _areAlarmsEnabled;
        private set { if (_areAlarmsEnabled != value) { _areAlarmsEnabled = value; OnPropertyChanged(nameof(AreAlarmsEnabled)); } }
    }

    public long AlarmLevel
    {
        get => _alarmLevel;
        private set
        {
            if (value != _alarmLevel)
            {
                _alarmLevel = value;
                // Warn and Emg derive from the level, so their change is announced as well; e.g.
                // going from 1 to 2 flips Warn to false and Emg to true.
                OnPropertyChanged(nameof(Emg));
                OnPropertyChanged(nameof(Warn));
                OnPropertyChanged(nameof(AlarmLevel));
            }
        }
    }

    public bool Warn => AlarmLevel == 1;
    
    public bool Emg => AlarmLevel >= 2;

    public bool ExceededLimit1 { get => _exceededLimit1; private set { if (_exceededLimit1 != value) { _exceededLimit1 = value; OnPropertyChanged(nameof(ExceededLimit1)); } } }
    public bool ExceededLimit2 { get => _exceededLimit2; private set { if (_exceededLimit2 != value) { _exceededLimit2 = value; OnPropertyChanged(nameof(ExceededLimit2)); } } }
    public bool ExceededLimit3 { get => _exceededLimit3;  private set { if (_exceededLimit3 != value) { _exceededLimit3 = value; OnPropertyChanged(nameof(ExceededLimit3)); } } }
    public bool ExceededLimit4 { get => _exceededLimit4; private set { if (_exceededLimit4 != value) { _exceededLimit4 = value; OnPropertyChanged(nameof(ExceededLimit4)); } } }
    public bool ExceededLimit5 { get => _exceededLimit5; private set { if (_exceededLimit5 != value) { _exceededLimit5 = value; OnPropertyChanged(nameof(ExceededLimit5)); } } }
    public bool ExceededLimit6 { get => _exceededLimit6; private set { if (_exceededLimit6 != value) { _exceededLimit6 = value; OnPropertyChanged(nameof(ExceededLimit6)); } } }
    public bool ExceededLimit7 { get => _exceededLimit7; private set { if (_exceededLimit7 != value) { _exceededLimit7 = value; OnPropertyChanged(nameof(ExceededLimit7)); } } }
    public bool ExceededLimit8 { get => _exceededLimit8; private set { if (_exceededLimit8 != value) { _exceededLimit8 = value; OnPropertyChanged(nameof(ExceededLimit8)); } } }
    public bool ExceededLimit9 { get => _exceededLimit9; private set { if (_exceededLimit9 != value) { _exceededLimit9 = value; OnPropertyChanged(nameof(ExceededLimit9)); } } }

    private void CancelRegularLimitChecks()
    {
        RegularLimitChecksTimer.Elapsed -= DelayTimer_Tick;
    }

    private void ResetLimitChecks()
    {
        this.CancelRegularLimitChecks();
        foreach (var limit in Limits) limit.ResetTriggerState();
        AlarmLevel = 0;
    }

    private void EnableRegularLimitChecks()
    {
        // Removing first keeps the handler attached once, so repeated calls don't multiply ticks.
        RegularLimitChecksTimer.Elapsed -= DelayTimer_Tick;
        RegularLimitChecksTimer.Elapsed += DelayTimer_Tick;
    }

    /// <summary>
    /// Raised by the shared timer, so it runs on the timer's threads rather than the caller's.
    /// </summary>
    private void DelayTimer_Tick(object? sender, ElapsedEventArgs e)
    {
        this.RunLimitChecks();
    }

    public IReadOnlyList<ValueLimit> Limits { get; }

    /// <summary>
    /// Picks a numeric view of Value by its runtime type and hands it to the limits, which give
    /// back an alarm level and whether a delayed check still needs polling. A null or non-numeric
    /// value adds the NoLimitsForValueType note and clears all limit state, as does disabled
    /// checking.
    /// </summary>
    private void RunLimitChecks()
    {
        if (!IsLimitsCheckingEnabled)
        {
            notes.RemoveKey(TagInfoLine.NoLimitsForValueType);
            this.ResetLimitChecks();
            return;
        }

        int alarmLevel = 0;
        bool needsRegularCheck = false;

        if (Value is float)
        {
            alarmLevel = Limits.CheckValue(Value, x => (float)(x ?? default(float)), out needsRegularCheck);
        }
        else if (Value is long) 
        {
            alarmLevel = Limits.CheckValue(Value, x => (long)(x ?? default(long)), out needsRegularCheck);
        }
        else if (Value is TimeSpan)
        {
            // Durations and timestamps are compared as tick counts, so their limits are read the
            // same way.
            alarmLevel = Limits.CheckValue(Value, x => x == null ? default(long) : ((TimeSpan)x).Ticks, out needsRegularCheck);
        }
        else if (Value is DateTimeOffset)
        {
            alarmLevel = Limits.CheckValue(Value, x => x == null ? default(long) : ((DateTimeOffset)x).Ticks, out needsRegularCheck);
        }
        else
        {
            notes.AddOrUpdate(TagInfoLine.NoLimitsForValueType);
            this.ResetLimitChecks();
            return;
        }

        notes.RemoveKey(TagInfoLine.NoLimitsForValueType);
        // With alarms off the level is forced to 0 while the limits themselves are still
        // evaluated.
        this.AlarmLevel = AreAlarmsEnabled ? alarmLevel : 0;

        // Polling continues only while a limit reports a pending delay; otherwise the tag leaves
        // the shared timer.
        if (needsRegularCheck) this.EnableRegularLimitChecks();
        else this.CancelRegularLimitChecks();
    }
    #endregion

    protected override void OnPropertyChanged(string? propertyName)
    {
        if (propertyName == nameof(Value) || propertyName == nameof(OverrideValue))
            logger.LogDebug("MainTag '{addr}': OnPropertyChanged() called for {propName}", FullAddr, propertyName);
        // The base runs first so listeners see the new value before the checks that depend on it.
        base.OnPropertyChanged(propertyName);
        if (propertyName == nameof(OverrideValue) || propertyName == nameof(Value) || propertyName == nameof(IsLimitsCheckingEnabled))
            this.RunLimitChecks();
    }
}

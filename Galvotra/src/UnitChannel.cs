/*
 * Models one calculated channel of a unit: an expression whose result becomes the value of a main
 * tag, plus the subtags that suit the channel's value type. The constructor sets up two
 * subscriptions. Changes of Expr recompute the dependency sets and the detected category, replace
 * the main tag when the category differs, and raise NeedRecalc. Changes of ValueType retype the
 * main tag and its subtags; ValueType is derived, so the RequestedValueType and ExprValueType
 * setters raise its change notice. Calc runs the expression against a tag source and writes value,
 * error and status into the main tag.
 */
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using Metalama.Patterns.Observability;
using Microsoft.Extensions.Logging;
using Galvotra.Channels;
using Galvotra.Tags;

namespace Galvotra;

[Observable]
public class UnitChannel : ITagsOwner, IDisposable, IHaveUpdateTimestamp, ICalcContext, INotifyPropertyChanged
{
    private readonly ILogger logger;
    public UnitChannel(UnitChannelKey key, TagValueType requestedValueType, IChannelExpression expr)
    {
        Key = key;
        Expr = expr;
        logger = AppConfig.GetLogger($"UnitChannel-{Uid}/{No}");

        RequestedValueType = requestedValueType;

        // WhenValueChanged emits the current value on subscribing, so this handler runs once right
        // here and creates the first main tag before the constructor goes on; the NeedRecalc
        // raised in that run reaches no handler, as none can be attached yet.
        exprSubscription = this.WhenValueChanged(x => x.Expr).Subscribe(x =>
        {
            ExprValueType = Expr?.ValueType;
            // An expression that mentions no tags yields the default key and is treated as a
            // constant, category Val with no dependencies; a dependent channel takes its category
            // from the first mentioned tag only.
            var firstDep = Expr?.MentionedTags.FirstOrDefault() ?? default(TagKey);
            if (Expr == null || firstDep == default)
            {
                // The shared empty set is assigned by reference, so a repeated constant raises no
                // notice, while the else branch builds new sets that always compare unequal (!= on
                // an interface is reference equality) and always notify.
                DependencyDeviceIds = emptyIntSet;
                DependencyUnitIds = emptyIntSet;
                DetectedCategory = Expr == null ? TagCategory.NoExpr :  TagCategory.Val;
            }
            else
            {
                DependencyDeviceIds = Expr.MentionedTags.Where(d => d.IsDeviceOriginated).Select(g => g.DeviceId).ToHashSet();
                DependencyUnitIds = Expr.MentionedTags.Where(i => i.IsUnitOriginated).Select(k => k.Uid).ToHashSet();
                DetectedCategory = firstDep.Category;
            }
            
            // The main tag is rebuilt only when the category changes; a new Expr of the same
            // category keeps the same tag object and its subtags.
            if (MainTag == null || DetectedCategory!= MainTag.Category )
            {
                var newMainTag = CreateNewMainTag(DetectedCategory);
                ApplySubtags(newMainTag, ValueType);
                // Copying the status, removing the old tag and adding the new one happen in one
                // Edit, so cache subscribers see the swap as a single change set.
                tags.Edit(updater =>
                {
                    if (MainTag != null)
                    {
                        // copy main tag status
                        newMainTag.SetStatus(MainTag.GetStatus());
                        updater.RemoveKey(MainTag);
                    }
                    updater.AddOrUpdate(newMainTag);
                });
                MainTag = newMainTag;
            }
            NeedRecalc?.Invoke(this, EventArgs.Empty);
        }
        );
        if (MainTag == null)
            throw new InvalidOperationException("WhenValueChanged failed to set MainTag");

        // Tags follows the current main tag: Switch drops the stream of a replaced main tag, so
        // only the latest tag's WithSubtags output feeds this cache.
        Tags = this.WhenValueChanged(x => x.MainTag).Select(x => x.WithSubtags()).Switch().AsObservableCache();

        valueTypeSubscription = this.WhenValueChanged(x => x.ValueType).Subscribe(x =>
        {
            // Also runs once on subscribing; MainTag is already set by then, which is why this
            // subscription comes after the Expr one.
            MainTag.ValueType = x ?? defaultValueType;
            ApplySubtags(MainTag, x ?? defaultValueType);
        });
    }

    /// <summary>
    /// Gives the main tag the subtags its value type has; subtags whose category stays are kept as they are, but the
    /// limit thresholds and hysteresis take the value type of the main tag (a Float limit is ignored on an Int channel).
    /// </summary>
    private static void ApplySubtags(MainTag mainTag, TagValueType valueType)
    {
        // Indexing throws KeyNotFoundException for a value type missing from subtagsForValueType.
        var newSubtagCats = subtagsForValueType[valueType];
        TagValueType TypeOf(TagCategory cat) => MainTag.LimitValueCats.Contains(cat) ? valueType : cat.DefaultValueType;
        mainTag.Subtags.Edit(updater =>
        {
            // Snapshot taken before removing, so the loop does not enumerate items it is removing.
            Subtag[] existed = updater.Items.ToArray();
            foreach (Subtag s in existed)
                if (!newSubtagCats.Contains(s.Category) || s.ValueType != TypeOf(s.Category))
                    updater.Remove(s);
            foreach (var cat in newSubtagCats)
            {
                // Checked against the snapshot: a subtag kept above is not re-added, while one
                // removed for a wrong type is added again with the new type. Example: Int to Bool
                // removes Minimum, Maximum and the limit categories and keeps the common ones
                // untouched.
                if (!existed.Any(g => g.Category == cat && g.ValueType == TypeOf(cat)))
                    updater.AddOrUpdate(new Subtag(mainTag, cat, cat.Label, TypeOf(cat)));
            }
        });
    }

    /// <summary>
    /// The new tag gets id 0, the channel's current ValueType and an empty trailing collection;
    /// SourceChannelNo ties it to this channel's number.
    /// </summary>
    private MainTag CreateNewMainTag(TagCategory cat) =>
        new MainTag(0, Uid,$"Ch {No}",cat, $"Канал {Key.No}" ,ValueType, []){SourceChannelNo = Key.No};

    public ISourceCache<ChannelTrigger,int> Triggers { get; } = new SourceCache<ChannelTrigger, int>(t => t.Id);

    /// <summary>
    /// Holds the main tag swapped in by the Expr handler; it is separate from the public Tags
    /// cache.
    /// </summary>
    private readonly SourceCache<Tag, TagKey> tags = new(t => t.Key);

    private IReadOnlySet<int> _dependencyDeviceIds = new HashSet<int>();
    private IReadOnlySet<int> _dependencyUnitIds = new HashSet<int>();
    private IReadOnlySet<TagKey> _dependencyTags = new HashSet<TagKey>();
    private TagCategory _detectedCategory = TagCategory.NoExpr;
    private static readonly IReadOnlySet<int> emptyIntSet = new HashSet<int>().AsReadOnly();

    private static readonly TagValueType defaultValueType = TagValueType.String;
    private string _name;
    private string _description;
    private DateTimeOffset _lastUpdatedAt;
    private TagValueType _requestedValueType;
    private TagValueType _exprValueType;
    private IChannelExpression _expr;
    private int? _deviceId;
    private string _calcError;
    private MainTag _mainTag;
    
    private static readonly IEnumerable<TagCategory> commonSubtags =
        [TagCategory.Info, TagCategory.Override, TagCategory.Quality, TagCategory.Status, TagCategory.Archive, TagCategory.ChState];
    private static readonly IEnumerable<TagCategory> numberSubtags =
        [TagCategory.Minimum, TagCategory.Maximum, ..TagCategory.LimitCatsForChannels];
    /// <summary>
    /// Bool, String and Timestamp channels get only the common subtags; Int, Float and Duration
    /// also get Minimum, Maximum and the channel limit categories.
    /// </summary>
    private static readonly IReadOnlyDictionary<TagValueType, IEnumerable<TagCategory>> subtagsForValueType =
        new Dictionary<TagValueType, IEnumerable<TagCategory>>
        {
            [TagValueType.Bool] = commonSubtags, 
            [TagValueType.Int] = [.. commonSubtags, ..numberSubtags],
            [TagValueType.Float] = [.. commonSubtags,  ..numberSubtags],
            [TagValueType.String] = commonSubtags,
            [TagValueType.Duration] = [.. commonSubtags,  ..numberSubtags],
            [TagValueType.Timestamp] = commonSubtags,
        };
    private bool _shouldArchive;

    private readonly IDisposable exprSubscription, valueTypeSubscription;

    public event EventHandler NeedRecalc;
    public UnitChannelKey Key { get; }
    public int Uid => Key.Uid;
    public int No => Key.No;
    public required string Name
    {
        get => _name;
        set { if (value != _name) { _name = value; OnPropertyChanged(nameof(Name)); } }
    }

    public required string Description
    {
        get => _description;
        set { if (value != _description) { _description = value; OnPropertyChanged(nameof(Description)); } }
    }
    
    public required DateTimeOffset LastUpdatedAt
    {
        get => _lastUpdatedAt;
        set { if (_lastUpdatedAt != value) { _lastUpdatedAt = value; OnPropertyChanged(nameof(LastUpdatedAt)); } }
    }

    public TagValueType RequestedValueType
    {
        get => _requestedValueType;
        // ValueType is raised too because it is derived from this property; that notice drives the
        // retyping done by the constructor's second subscription.
        set { if (value != _requestedValueType) { _requestedValueType = value; OnPropertyChanged(nameof(ValueType)); OnPropertyChanged(nameof(RequestedValueType)); } }
    }

    public TagValueType ExprValueType
    {
        get => _exprValueType;
        private set { if (value != _exprValueType) { _exprValueType = value; OnPropertyChanged(nameof(ValueType)); OnPropertyChanged(nameof(ExprValueType));} }
    }

    /// <summary>
    /// The requested type wins whenever it is set; otherwise the expression's type, then String.
    /// </summary>
    public TagValueType ValueType => RequestedValueType ?? ExprValueType ?? defaultValueType;

    public IChannelExpression Expr
    {
        get => _expr;
        set { if (value != _expr) { _expr = value; OnPropertyChanged(nameof(Expr)); } }
    }

    [Obsolete("Tag key and/or channel expression should contain needed information already")]
    public int? DeviceId
    {
        get => _deviceId;
        set { if (value != _deviceId) { _deviceId = value; OnPropertyChanged(nameof(DeviceId)); } }
    }

    public string CalcError
    {
        get => _calcError;
        private set { if (value != _calcError) { _calcError = value; OnPropertyChanged(nameof(CalcError)); } }
    }

    public MainTag MainTag
    {
        get => _mainTag;
        // The hook runs before PropertyChanged, so an override sees old and new tag before the
        // Tags pipeline switches to the new one.
        private set { if (value != _mainTag) { var old = _mainTag; _mainTag = value; OnObservablePropertyChanged(nameof(MainTag), old, value); OnPropertyChanged(nameof(MainTag)); } }
    }

    public IObservableCache<Tag, TagKey> Tags { get; }

    public IReadOnlySet<int> DependencyDeviceIds
    {
        get => _dependencyDeviceIds;
        private set { if (value != _dependencyDeviceIds) { _dependencyDeviceIds = value; OnPropertyChanged(nameof(DependencyDeviceIds)); } }
    }

    public IReadOnlySet<int> DependencyUnitIds
    {
        get => _dependencyUnitIds;
        private set { if (value != _dependencyUnitIds) { _dependencyUnitIds = value; OnPropertyChanged(nameof(DependencyUnitIds)); } }
    }

    public IReadOnlySet<TagKey> DependencyTags
    {
        get => _dependencyTags;
        private set { if (value != _dependencyTags) { _dependencyTags = value; OnPropertyChanged(nameof(DependencyTags)); } }
    }

    public TagCategory DetectedCategory
    {
        get => _detectedCategory;
        private set { if (value != _detectedCategory) { _detectedCategory = value; OnPropertyChanged(nameof(DetectedCategory)); } }
    }

    public TagKey FillTagKey(TagKey tagKey)
    {
        // The key is always rewritten to this unit with DeviceId 0; a foreign nonzero Uid is only
        // logged. Example: unit 5 given a key with Uid 7 warns and returns Uid 5, while Uid 0
        // passes silently.
        if(tagKey.Uid != 0  && tagKey.Uid != Uid) logger.LogWarning("unexpected unit ID in tag key {tagKey}",tagKey);
        return tagKey with { DeviceId = 0, Uid = Uid };
    }

    /// <summary>
    /// Makes Dispose idempotent: once true, later calls release nothing.
    /// </summary>
    private bool disposedValue {
                get => field;
                set {
                    if (field != value) {
                        field = value;
                    }
                }
            }

    public void Calc(IExpressionTagSource tagSource)
    {
        // Without an expression the call leaves value, status and CalcError as they were.
        if(Expr == null) return;
        if (MainTag == null)
        {
            CalcError = "внутренняя ошибка: отсутствует основной тег канала";
            return;
        }
        try
        {
            var (value, error, status) = Expr.Calc(tagSource, this);
            // The value is converted from the type it has to the channel's: a requested value type other than the
            // expression's, or a tag whose type is not its category's (an Int tag in a Float channel).
            MainTag.Value = TagValueType.Of(value).ConvertTo(value, ValueType);
            CalcError = error;
            MainTag.SetStatus(status);
        }
        catch(Exception ex)
        {
            // Any exception, including one from the conversion, clears the value, stores the full
            // exception text as CalcError and marks the tag Bad.
            MainTag.Value = null;
            CalcError = ex.ToString();
            MainTag.SetStatus(TagStatus.Bad);
        }
    }

    [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void Dispose(bool disposing)
        {
            if(!disposedValue) {
                if(disposing) {
                    exprSubscription.Dispose();
                    valueTypeSubscription.Dispose();
                    Triggers.Dispose();
                    tags.Dispose();
                }
                disposedValue = true;
            }
        }


        protected virtual void OnObservablePropertyChanged(string propertyPath,
            INotifyPropertyChanged? oldValue, INotifyPropertyChanged? newValue)
        {
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public bool ShouldArchive
    {
        get => _shouldArchive;
        private set { if (_shouldArchive != value) { _shouldArchive = value; OnPropertyChanged(nameof(ShouldArchive)); }}
    }
}

/*
 * Tracks one limit: its thresholds and hysteresis, and a debounced state that turns triggered only
 * after the value stays beyond the limit for TriggerDelay and calm only after it stays back for
 * CalmDelay. TriggeredSince and CalmSince hold DateTimeOffset.MaxValue while their countdown has
 * not started. A caller feeds each evaluation to TryToTrigger or TryToCalmDown; each starts its
 * own countdown and cancels the other's. Changes to the six configuration properties raise
 * InputChanged, while the state properties raise only PropertyChanged.
 */
namespace Galvotra;

using System.ComponentModel;
using DynamicData.Binding;
using Metalama.Patterns.Observability;
using Tags;

[Observable]
public class ValueLimit : IDisposable, INotifyPropertyChanged
{
    
    public event EventHandler InputChanged;
    private readonly IDisposable inputChangedSubscription;
    private bool _isAlarm;
    private object _low;
    private object _high;
    private TimeSpan _triggerDelay;
    private TimeSpan _calmDelay;
    private object _hysteresis;
    private bool _isTriggered;
    private DateTimeOffset _triggeredSince = DateTimeOffset.MaxValue;
    private DateTimeOffset _calmSince = DateTimeOffset.MinValue;

    public bool IsAlarm
    {
        get => _isAlarm;
        set { if (_isAlarm != value) { _isAlarm = value; OnPropertyChanged(nameof(IsAlarm)); } }
    }
    
    public object Low
    {
        get => _low;
        set { if (value != _low) { _low = value; OnPropertyChanged(nameof(Low)); } }
    }
    public object High
    {
        get => _high;
        set { if (value != _high) { _high = value; OnPropertyChanged(nameof(High)); } }
    }
    
    public TimeSpan TriggerDelay
    {
        get => _triggerDelay;
        set { if (_triggerDelay != value)  { _triggerDelay = value; OnPropertyChanged(nameof(TriggerDelay)); } }
    }
    
    public TimeSpan CalmDelay
    {
        get => _calmDelay;
        set { if (_calmDelay != value) { _calmDelay = value; OnPropertyChanged(nameof(CalmDelay)); } }
    }
    
    public object Hysteresis
    {
        get => _hysteresis;
        set { if (value != _hysteresis) { _hysteresis = value; OnPropertyChanged(nameof(Hysteresis)); } }
    }
    public DateTimeOffset TriggeredSince
    {
        get => _triggeredSince;
        private set { if (_triggeredSince != value) { _triggeredSince = value; OnPropertyChanged(nameof(TriggeredSince)); } }
    }
    public DateTimeOffset CalmSince
    {
        get => _calmSince;
        private set { if (_calmSince != value) { _calmSince = value; OnPropertyChanged(nameof(CalmSince)); } }
    }
    public bool IsTriggered
    {
        get => _isTriggered;
        private set { if (_isTriggered != value) { _isTriggered = value; OnPropertyChanged(nameof(IsTriggered)); } }
    }

    public ValueLimit()
    {
        inputChangedSubscription = this.WhenAnyPropertyChanged(nameof(IsAlarm), nameof(High), nameof(Low), nameof(Hysteresis), nameof(TriggerDelay), nameof(CalmDelay))
            .Subscribe(_ => InputChanged?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// Copies configuration only; the copy starts untriggered with its own timestamps and its own
    /// InputChanged subscription.
    /// </summary>
    public ValueLimit(ValueLimit other) : this()
    {
        IsAlarm = other.IsAlarm;
        High = other.High;
        Low = other.Low;
        Hysteresis = other.Hysteresis;
        TriggerDelay = other.TriggerDelay;
        CalmDelay = other.CalmDelay;
    }

    /// <summary>
    /// Clears the trigger and its countdown; a pending calm countdown (MaxValue) is started at the
    /// current time, while one already running keeps its start.
    /// </summary>
    public void ResetTriggerState()
    {
        IsTriggered = false;
        TriggeredSince = DateTimeOffset.MaxValue;
        if(CalmSince == DateTimeOffset.MaxValue) CalmSince = GalvotraTime.Now;
    }
    
    public bool TryToTrigger(DateTimeOffset now)
    {
        // Still beyond the limit: a calm delay begun meanwhile starts again when the value is back.
        if (IsTriggered) { CalmSince = DateTimeOffset.MaxValue; return false; }
        
        if (TriggeredSince == DateTimeOffset.MaxValue)
        {
            TriggeredSince = now;
            CalmSince = DateTimeOffset.MaxValue;
        }

        // Example: TriggerDelay 5 s, a first call at t=0 sets TriggeredSince to 0 and returns
        // true; a call at t=5 triggers and returns false. With zero delay the first call triggers.
        // The result is true only while the delay is still running.
        IsTriggered = now >= TriggeredSince + TriggerDelay;
        return !IsTriggered;
    }
    public bool TryToCalmDown(DateTimeOffset now)
    {
        // Back before the trigger delay ran out: the next excursion waits the whole delay again.
        if (!IsTriggered) { TriggeredSince = DateTimeOffset.MaxValue; return false; }
        
        if (CalmSince == DateTimeOffset.MaxValue)
        {
            CalmSince = now;
            TriggeredSince = DateTimeOffset.MaxValue;
        }
        // Example: CalmDelay 10 s, a first call at t=100 stays triggered and returns true until
        // t=110, when IsTriggered turns false and false is returned.
        IsTriggered = now < CalmSince + CalmDelay;
        return IsTriggered;
    }

    [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public void Dispose()
        {
            inputChangedSubscription.Dispose();
        }
}

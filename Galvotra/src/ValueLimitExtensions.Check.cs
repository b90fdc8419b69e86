using System.Numerics;

namespace Galvotra;

public static partial class ValueLimitExtensions
{
    /// <summary>
    /// Moves every limit's trigger state on for the value at the moment now: outside High/Low it triggers (after
    /// TriggerDelay), back inside by more than Hysteresis it calms down (after CalmDelay). Returns the level
    /// (1-based position) of the highest triggered alarm limit, negative where the value is on its Low side, 0 for
    /// none; needRecheckSoon while a delay runs.
    /// </summary>
    public static int CheckValue<T>(this IEnumerable<ValueLimit> limits, object valueObj,
        Func<object, T> valueConverter, out bool needRecheckSoon, DateTimeOffset now)
        where T: struct, IComparable<T>, IAdditionOperators<T, T, T>, ISubtractionOperators<T, T, T>
    {
        needRecheckSoon = false;
        int alarmLevel = 0, level = 0;
        T value = valueConverter(valueObj);
        foreach (var limit in limits)
        {
            level++;
            if (limit.High is null && limit.Low is null)
                continue;
            T? high = limit.High is null ? null : valueConverter(limit.High);
            T? low = limit.Low is null ? null : valueConverter(limit.Low);
            T hysteresis = limit.Hysteresis is null ? default : valueConverter(limit.Hysteresis);
            if (value.CompareTo(high ?? value) > 0 || value.CompareTo(low ?? value) < 0)
                needRecheckSoon |= limit.TryToTrigger(now);
            else if (value.CompareTo(high is { } h ? h - hysteresis : value) <= 0
                     && value.CompareTo(low is { } l ? l + hysteresis : value) >= 0)
                needRecheckSoon |= limit.TryToCalmDown(now);
            if (limit.IsTriggered && limit.IsAlarm)
                alarmLevel = high is not { } hi || low is { } lo && (value - lo).CompareTo(hi - value) < 0 ? -level : level;
        }
        return alarmLevel;
    }
}

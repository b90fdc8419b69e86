using System.Numerics;
using DynamicData;

namespace Galvotra;

public static partial class ValueLimitExtensions
{
    /// <summary>
    /// Первое совпадение из лимитов
    /// </summary>
    public static int CheckValue<T>(this IEnumerable<ValueLimit> limits, object valueObj,
        Func<object, T> valueConverter, out bool needRecheckSoon)
        where T: struct, IComparable<T>, IAdditionOperators<T, T, T>, ISubtractionOperators<T, T, T>
    {
        // Evaluates the limits against the current GalvotraTime, not a caller-supplied moment.
        return limits.CheckValue(valueObj, valueConverter, out needRecheckSoon, GalvotraTime.Now);
    }

    public static bool HasAnyAlarms(this IEnumerable<ValueLimit> limits)
    {
        // An alarm limit with neither High nor Low set is ignored; an empty sequence yields false.
        return limits.Any(x => x.IsAlarm && (x.High != null || x.Low != null));
    }
}

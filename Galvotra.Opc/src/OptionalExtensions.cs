/*
 * Lets a DynamicData Optional be read with the TryGetValue pattern; an empty one gives default.
 */
using DynamicData.Kernel;

namespace Galvotra.Opc;

public static class OptionalExtensions
{
    public static bool TryGetValue<T>(this Optional<T> optional, out T? value) where T : notnull
    {
        value = optional.HasValue ? optional.Value : default;
        return optional.HasValue;
    }
}
